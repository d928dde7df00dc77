using System.Text.Json;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// The Epic Games launcher's installs: one *.item JSON manifest each in its Manifests folder,
/// naming the game (DisplayName), its folder (InstallLocation) and its exe (LaunchExecutable,
/// relative to the folder). Unfinished installs are skipped.
/// </summary>
public sealed class EpicSource(string manifestDir) : IGameSource
{
    public string Source => "Epic Games";

    public IEnumerable<GameInstall> Find()
    {
        if (!Directory.Exists(manifestDir)) yield break;
        foreach (var file in Directory.EnumerateFiles(manifestDir, "*.item"))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var item = doc.RootElement;
            if (item.TryGetProperty("bIsIncompleteInstall", out var incomplete) && incomplete.ValueKind == JsonValueKind.True)
                continue;
            var name = Text(item, "DisplayName");
            var dir = Text(item, "InstallLocation");
            if (name.Length == 0 || dir.Length == 0) continue;
            var exe = Text(item, "LaunchExecutable");
            yield return new GameInstall(name, dir, null, exe.Length > 0 ? Path.Combine(dir, exe) : null);
        }
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}

/// <summary>
/// Games the Xbox app installed: one folder each under an XboxGames folder, the game's files in
/// its Content folder. Without a folder given, XboxGames at the root of every fixed drive.
/// </summary>
public sealed class XboxSource(string? root) : IGameSource
{
    public string Source => "Xbox";

    public IEnumerable<GameInstall> Find()
    {
        var roots = root is not null
            ? [root]
            : DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed)
                .Select(d => Path.Combine(d.RootDirectory.FullName, "XboxGames"));
        foreach (var folder in roots.Where(Directory.Exists))
            foreach (var game in Directory.EnumerateDirectories(folder))
            {
                var content = Path.Combine(game, "Content");
                yield return new GameInstall(Path.GetFileName(game), Directory.Exists(content) ? content : game);
            }
    }
}

/// <summary>
/// A launcher that lists its installs in the registry: one subkey per game under
/// <paramref name="keyPath"/>, whose <paramref name="valueName"/> is the folder. The game is named
/// for its folder. Subkeys in <paramref name="skipSubkeys"/> are not games; with no install listed,
/// each folder in <paramref name="fallbackDir"/> is taken as one.
/// </summary>
public sealed class RegistrySource(string source, string keyPath, string valueName, IInstallRegistry registry,
    string[]? skipSubkeys, string? fallbackDir) : IGameSource
{
    public string Source => source;

    public IEnumerable<GameInstall> Find()
    {
        var dirs = registry.SubKeys(keyPath)
            .Where(sub => skipSubkeys?.Contains(sub, StringComparer.OrdinalIgnoreCase) != true)
            .Select(sub => registry.Value(keyPath + "\\" + sub, valueName))
            .Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Select(dir => dir!)
            .ToList();
        if (dirs.Count == 0 && fallbackDir is not null && Directory.Exists(fallbackDir))
            dirs.AddRange(Directory.EnumerateDirectories(fallbackDir));
        return dirs.Select(dir => new GameInstall(Path.GetFileName(dir.TrimEnd('\\', '/')), dir));
    }
}

/// <summary>Folders the user keeps games in: every folder directly inside one is a game, named for
/// the folder. A listed folder that is not there is skipped.</summary>
public sealed class FolderSource(string[] folders) : IGameSource
{
    public string Source => "Folder";

    public IEnumerable<GameInstall> Find() =>
        folders.Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)
            .Select(dir => new GameInstall(Path.GetFileName(dir), dir));
}
