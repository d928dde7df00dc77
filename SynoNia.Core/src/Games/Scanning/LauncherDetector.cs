using System.Text.Json;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// Works out from an exe's path which launcher installed it ("Steam", "Epic Games", "Xbox", else
/// "Standalone"), whether it is a game or an application, and which drive it is on.
/// </summary>
public static class LauncherDetector
{
    /// <summary>The launcher, and for an Epic game its app name from the install's .egstore
    /// manifest (null when it cannot be read).</summary>
    public static (string Launcher, string? EpicAppName) DetectLauncher(string exePath, int? steamAppId)
    {
        var path = Normal(exePath);
        if (steamAppId is not null || path.Contains("/steamapps/common/")) return ("Steam", null);
        if (EgStore(exePath) is { } egstore) return ("Epic Games", EpicAppName(egstore));
        if (path.Contains("/epic games/")) return ("Epic Games", null);
        if (path.Contains("/xboxgames/") || path.Contains("/windowsapps/")) return ("Xbox", null);
        return ("Standalone", null);
    }

    /// <summary>"Game" for an exe in a games folder, named as a shipping build, or beside a game
    /// engine's libraries (and for a bare process name with no path); "Application" otherwise.</summary>
    public static string DetectCategory(string processName, string exePath)
    {
        var path = Normal(exePath);
        if (path.Length == 0 || processName.EndsWith("-shipping", StringComparison.OrdinalIgnoreCase)
            || path.Contains("games/") || path.Contains("/steamapps/") || path.Contains("/windowsapps/"))
            return "Game";
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            if (dir is not null && ExeResolver.GameNeighbours.Any(n => File.Exists(Path.Combine(dir, n))))
                return "Game";
        }
        catch { }
        return "Application";
    }

    /// <summary>The drive as the library groups by it: "Games (E:)", "Local Disk (C:)" without a
    /// volume label, "Other" for a path without a drive letter.</summary>
    public static string GetDriveLabel(string exePath)
    {
        if (exePath is not [var letter, ':', ..] || !char.IsAsciiLetter(letter)) return "Other";
        var drive = char.ToUpperInvariant(letter) + ":";
        try
        {
            var label = new DriveInfo(drive).VolumeLabel;
            if (label.Length > 0) return $"{label} ({drive})";
        }
        catch { }
        return $"Local Disk ({drive})";
    }

    private static string Normal(string path) => (path ?? "").Replace('\\', '/').ToLowerInvariant();

    /// <summary>The .egstore folder Epic keeps in an install, looked for beside the exe and up to
    /// three folders above it.</summary>
    private static string? EgStore(string exePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
            {
                var egstore = Path.Combine(dir, ".egstore");
                if (Directory.Exists(egstore)) return egstore;
            }
        }
        catch { }
        return null;
    }

    /// <summary>"AppName" out of the first *.mancpn JSON in the .egstore folder.</summary>
    private static string? EpicAppName(string egstore)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(egstore, "*.mancpn"))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.TryGetProperty("AppName", out var name) && name.ValueKind == JsonValueKind.String)
                    return name.GetString();
            }
        }
        catch { }
        return null;
    }
}
