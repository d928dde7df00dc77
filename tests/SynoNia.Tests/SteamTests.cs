/*
 * Checks reading Steam's VDF and ACF text. SteamLibrary lists every library folder and its app
 * manifests. SteamPlaytime collects minutes and last-played times across all users. Both keep
 * backslash escapes.
 */
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;

namespace SynoNia.Tests;

public class SteamTests
{
    [Fact]
    public void SteamLibrary_ReadsEveryLibraryAndItsAppManifests()
    {
        using var dir = new TempDir();
        var root = Path.Combine(dir.Path, "Steam");
        var other = Path.Combine(dir.Path, "Library");
        // Library 0 is the Steam root itself and library 1 a second folder, so manifests from both
        // must be found.
        dir.File("Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{other}\"\n\t\t\"apps\" {{ \"570\" \"1\" }}\n\t}}\n}}");
        dir.File("Steam/steamapps/appmanifest_730.acf",
            "\"AppState\"\n{\n\t\"appid\"\t\t\"730\"\n\t\"name\"\t\t\"Counter-Strike 2\"\n\t\"installdir\"\t\t\"Counter-Strike Global Offensive\"\n}");
        dir.File("Library/steamapps/appmanifest_570.acf",
            "\"AppState\" { \"AppID\" \"570\" \"name\" \"Dota 2\" \"installdir\" \"dota 2 beta\" }");
        // A manifest without an app id is left out of the result.
        dir.File("Library/steamapps/appmanifest_1.acf", "\"AppState\" { \"name\" \"no id\" }");

        // Sorting by app id makes the comparison independent of the order libraries are scanned.
        var games = SteamLibrary.Scan(root).OrderBy(g => g.AppId).ToList();

        Assert.Equal(
        [
            new SteamGame(570, "Dota 2", Path.Combine(other, "steamapps", "common", "dota 2 beta")),
            new SteamGame(730, "Counter-Strike 2", Path.Combine(root, "steamapps", "common", "Counter-Strike Global Offensive")),
        ], games);
    }

    [Fact]
    public void SteamPlaytime_TakesTheMostAnyUserPlayed()
    {
        using var dir = new TempDir();
        dir.File("userdata/111/config/localconfig.vdf",
            "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { "
            + "\"730\" { \"Playtime\" \"125\" \"LastPlayed\" \"1700000000\" } \"570\" { \"LastPlayed\" \"0\" } } } } } }");
        dir.File("userdata/222/config/localconfig.vdf",
            "\"UserLocalConfigStore\" { \"Software\" { \"valve\" { \"steam\" { \"Apps\" { \"730\" { \"Playtime\" \"90\" \"LastPlayed\" \"1700000500\" } } } } } }");

        // Keys match in any case. For app 730 the larger playtime (125) and the later LastPlayed
        // win, though they come from different users. App 570, with no playtime and a zero
        // LastPlayed, is absent.
        var played = SteamPlaytime.Read(dir.Path);

        var cs = Assert.Single(played).Value;
        Assert.Equal(125, cs.Minutes);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000500), cs.LastPlayed);
        // Under an hour shows as minutes, otherwise as whole hours rounded down, so 1999 minutes
        // is 33 h.
        Assert.Equal(["45 min", "1 h", "33 h"], new[] { 45, 60, 1999 }.Select(SteamPlaytime.Hours));
    }

    [Fact]
    public void SteamFiles_AreReadWithTheirEscapeSequences()
    {
        using var dir = new TempDir();
        dir.File("steamapps/libraryfolders.vdf",
            "\"libraryfolders\" { \"0\" { \"path\" \"" + dir.Path + "\" } \"1\" { \"path\" \"D:\\\\SteamLibrary\" } }");
        dir.File("userdata/111/config/localconfig.vdf",
            "\"UserLocalConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"apps\" { "
            + "\"730\" { \"LaunchOptions\" \"-novid \\\"+exec x\\\"\" \"Playtime\" \"125\" } } } } } }");

        // The doubled backslash reads back as one, and the escaped quotes in LaunchOptions leave
        // the Playtime after them readable.
        Assert.Equal([dir.Path, @"D:\SteamLibrary"], SteamLibrary.LibraryFolders(dir.Path));
        Assert.Equal(125, SteamPlaytime.Read(dir.Path)[730].Minutes);
    }
}
