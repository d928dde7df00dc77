/*
 * Checks GameScanner.ScanAll, which merges installs from several sources and sorts them against
 * the games already listed. FakeSource returns whatever its delegate gives, so one source can
 * throw.
 */
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;

namespace SynoNia.Tests;

public class GameScannerTests
{
    private sealed class FakeSource(string source, Func<IEnumerable<GameInstall>> find) : IGameSource
    {
        public string Source => source;
        public IEnumerable<GameInstall> Find() => find();
    }

    [Fact]
    public void ScanAll_SortsFindsIntoNewChoiceAndKnown_AndReportsAFailingSource()
    {
        using var dir = new TempDir();
        dir.File("Alpha/Alpha.exe");
        dir.File("Beta/one.exe");
        dir.File("Beta/two.exe");
        dir.File("Gamma/Gamma.exe");
        dir.File("Empty/readme.txt");
        string In(string name) => Path.Combine(dir.Path, name);

        var sources = new IGameSource[]
        {
            new FakeSource("Steam", () => [new GameInstall("Alpha", In("Alpha"), 10), new GameInstall("Beta", In("Beta"))]),
            new FakeSource("Broken", () => throw new IOException("no access")),
            new FakeSource("Folder", () => [new GameInstall("Alpha", In("Alpha")), new GameInstall("Gamma", In("Gamma")), new GameInstall("Empty", In("Empty"))]),
        };
        // Gamma is already listed, with its process name matched in another case. Alpha comes from
        // two sources but appears once, keeping Steam's app id. Beta has two exes and needs a
        // choice. Empty has no exe and is dropped.
        var res = GameScanner.ScanAll(sources, [new GameEntry { Name = "Gamma", ProcessName = "GAMMA" }]);

        var alpha = Assert.Single(res.New);
        Assert.Equal(("Alpha", "Steam", 10), (alpha.ProcessName, alpha.Source, alpha.SteamAppId));
        var beta = Assert.Single(res.NeedsChoice);
        Assert.Equal(2, beta.Candidates.Count);
        Assert.Equal("Gamma", Assert.Single(res.AlreadyAdded).Name);
        // A throwing source is reported as its name and message, and the other sources still
        // count.
        Assert.Equal(["Broken: no access"], res.SourceErrors);
    }
}
