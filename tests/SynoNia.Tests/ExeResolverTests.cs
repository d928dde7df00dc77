/*
 * Checks how ExeResolver picks a game's executable. NameScore rates how well a file name matches
 * the game title, and Rank scores each path by name and size. Pick takes the top candidate and
 * flags close calls, and Scan walks an install folder for candidates. The exact expected scores
 * fix every weight, so changing any weight changes a result here.
 */
using Xunit;
using SynoNia.Core.Games;

namespace SynoNia.Tests;

public class ExeResolverTests
{
    const long MiB = 1024 * 1024;

    /// <summary>
    /// The folder row shows a matching parent folder adding 20 on top of the 220 for an exact name.
    /// A 5-character title prefix still scores, but 4 characters does not.
    /// </summary>
    [Theory]
    [InlineData("Fortnite", "/x/Fortnite.exe", 220)]
    [InlineData("Fortnite", "/Fortnite/Fortnite.exe", 240)]         // folder bonus stacks
    [InlineData("Cyberpunk 2077", "/x/Cyber.exe", 170)]              // 5-char prefix
    [InlineData("Cyberpunk 2077", "/x/Cybe.exe", 0)]                 // 4 chars is too short
    [InlineData("Witcher", "/x/witcher3.exe", 150)]
    [InlineData("Hades", "/x/playhades.exe", 110)]
    [InlineData("Dark Souls Remastered", "/x/soulsrem.exe", 110)]
    [InlineData("Call of Duty", "/x/codduty.exe", 55)]               // "of" is dropped: no "cod" initials
    [InlineData("Red Steel Multiplayer", "/x/RSM.exe", 90)]
    [InlineData("!!!", "/x/a.exe", 0)]                               // empty squash matches nothing
    public void NameScore_ranks_how_the_exe_is_named(string game, string exe, int expected) =>
        Assert.Equal(expected, ExeResolver.NameScore(game, exe));

    /// <summary>
    /// Each row isolates one rule: shipping builds gain, crash handlers and servers sink far below
    /// zero, a 300 KiB file loses points and a 5 GiB one stops at 200.
    /// </summary>
    [Theory]
    [InlineData("/g/Game-Win64-Shipping.exe", MiB, 101)]
    [InlineData("/g/Game-Shipping.exe", MiB, 61)]
    [InlineData("/g/UnityCrashHandler64.exe", MiB, -999)]
    [InlineData("/g/GameServer.exe", MiB, -399)]
    [InlineData("/g/Launcher.exe", MiB, 1)]                          // the only exe is not penalised
    [InlineData("/g/game.exe", 300 * 1024, -60)]
    [InlineData("/g/game.exe", 5 * 1024 * MiB, 200)]                 // size capped at 200
    public void Rank_scores_one_exe_on_its_own_strengths(string path, long size, int expected) =>
        Assert.Equal(expected, ExeResolver.Rank([(path, size)]).Single().Score);

    [Fact]
    public void Rank_penalises_a_launcher_among_others_and_breaks_ties_by_size()
    {
        // The launcher is the largest file here, yet it still drops to last. b.exe beats a.exe
        // only by being bigger.
        var ranked = ExeResolver.Rank([("/g/a.exe", 500 * 1024), ("/g/b.exe", 600 * 1024), ("/g/Launcher.exe", 2 * MiB)]);
        Assert.Equal(["/g/b.exe", "/g/a.exe", "/g/Launcher.exe"], ranked.Select(c => c.Path));
        Assert.Equal(-48, ranked[2].Score);
    }

    [Fact]
    public void Rank_rewards_an_exe_next_to_the_games_own_library()
    {
        // The steam_api64.dll written beside game.exe is what lifts the 1 MiB exe to the expected
        // 46.
        using var dir = new TempDir();
        dir.File("steam_api64.dll");
        Assert.Equal(46, ExeResolver.Rank([(Path.Combine(dir.Path, "game.exe"), MiB)]).Single().Score);
    }

    /// <summary>
    /// The middle columns are the two candidates' scores. A 7-point gap (300 over 293) counts as
    /// close and a 9-point gap does not. When both scores are negative, no pick is made.
    /// </summary>
    [Theory]
    [InlineData("/g/a.exe", 300, 293, true, true)]
    [InlineData("/g/a.exe", 300, 291, true, false)]
    [InlineData("/g/A-Win64-Shipping.exe", 300, 300, true, false)]  // shipping build needs no review
    [InlineData("/g/a.exe", 300, -500, true, false)]                 // a denied runner-up is no rival
    [InlineData("/g/a.exe", -500, -900, false, false)]
    public void Pick_flags_close_calls_and_drops_denied(string path, int first, int second, bool found, bool ambiguous)
    {
        var (best, close) = ExeResolver.Pick([new(path, 1, first), new("/g/b.exe", 1, second)]);
        Assert.Equal(found ? path : null, best?.Path);
        Assert.Equal(ambiguous, close);
    }

    [Fact]
    public void Scan_walks_six_levels_and_skips_runtime_folders_below_the_install_path()
    {
        using var dir = new TempDir();
        var root = Path.Combine(dir.Path, "support");   // a skip word in the install path itself
        foreach (var rel in new[] { "game.exe", "_CommonRedist/vc.exe", "SupportFiles/tool.exe",
                                    "1/2/3/4/5/deep5.exe", "1/2/3/4/5/6/deep6.exe" })
            dir.File("support/" + rel);
        // Only game.exe and deep5.exe remain: the redist and support folders are skipped, and
        // deep6.exe sits one level past the depth limit.
        Assert.Equal(["deep5.exe", "game.exe"], ExeResolver.Scan(root).Select(c => Path.GetFileName(c.Path)).Order());
    }
}
