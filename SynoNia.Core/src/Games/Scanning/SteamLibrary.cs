namespace SynoNia.Core.Games.Scanning;

/// <summary>One game Steam has installed: its app id, its name and its folder.</summary>
public sealed record SteamGame(int AppId, string Name, string InstallDir);

/// <summary>
/// The games Steam has installed: the library folders listed in steamapps/libraryfolders.vdf (and
/// Steam's own folder), and in each one's steamapps an appmanifest_&lt;id&gt;.acf per game naming its
/// folder under steamapps/common.
/// </summary>
public static class SteamLibrary
{
    public static IReadOnlyList<SteamGame> Scan(string steamRoot)
    {
        var games = new List<SteamGame>();
        if (steamRoot.Length == 0) return games;
        foreach (var library in LibraryFolders(steamRoot))
        {
            var steamapps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(steamapps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                // One unreadable manifest loses that game only.
                try { if (ReadManifest(manifest) is { } game) games.Add(game); }
                catch { }
            }
        }
        return games;
    }

    /// <summary>Steam's own folder, then every library libraryfolders.vdf lists, each once. Reads
    /// both the current layout ("0" { "path" "D:\\SteamLibrary" }) and the old one ("1" "D:\\...").</summary>
    public static IReadOnlyList<string> LibraryFolders(string steamRoot)
    {
        var folders = new List<string> { steamRoot };
        var file = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(file)) return folders;
        foreach (var entry in SteamVdf.Load(file).Children.Where(c => int.TryParse(c.Name, out _)))
        {
            var path = entry.Text("path") ?? (entry.Children.Any() ? null : entry.Value.ToString());
            if (path is { Length: > 0 } && !folders.Any(f => SamePath(f, path))) folders.Add(path);
        }
        return folders;
    }

    /// <summary>The game an appmanifest_*.acf describes; null when it names no app id or folder.</summary>
    public static SteamGame? ReadManifest(string acfPath)
    {
        var state = SteamVdf.Load(acfPath);
        if (!int.TryParse(state.Text("appid"), out var appId)) return null;
        var dir = state.Text("installdir");
        if (dir is not { Length: > 0 }) return null;
        var common = Path.Combine(Path.GetDirectoryName(acfPath)!, "common", dir);
        return new SteamGame(appId, state.Text("name") ?? dir, common);
    }

    private static bool SamePath(string a, string b) =>
        Path.TrimEndingDirectorySeparator(a.Replace('\\', '/'))
            .Equals(Path.TrimEndingDirectorySeparator(b.Replace('\\', '/')), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Where Steam is installed, from the registry Steam writes; "" when it is not.</summary>
public static class SteamLocator
{
    public static string FindSteamRoot()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            foreach (var (root, key, value) in new[]
            {
                (Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            })
            {
                using var k = root.OpenSubKey(key);
                if (k?.GetValue(value) is string path && Directory.Exists(path))
                    return Path.GetFullPath(path);
            }
        }
        catch { }
        return "";
    }
}

/// <summary>Steam's installed games.</summary>
public sealed class SteamSource(string steamRoot) : IGameSource
{
    public string Source => "Steam";

    public IEnumerable<GameInstall> Find() =>
        SteamLibrary.Scan(steamRoot).Select(g => new GameInstall(g.Name, g.InstallDir, g.AppId));
}
