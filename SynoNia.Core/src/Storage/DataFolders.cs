namespace SynoNia.Core.Storage;

/// <summary>
/// Where the app keeps its files, and where they used to be.
///
/// The data folder holds only the data; the program's own files live in
/// ProgramFolder, in the same MELVITRA folder beside it.
/// </summary>
public static class DataFolders
{
    public const string OldName = "X3D Pinner";
    /// <summary>
    /// The program folder uses this same name, which is why HoldsData checks for the exe before
    /// treating the folder as data.
    /// </summary>
    public const string MovedName = "VELLETOR"; // the data folder's second name
    public const string NewName = "VELLETORSettings";
    public const string ProgramExe = "VELLETOR.exe";

    // A folder that holds data and no program is data, wherever its name
    // came from.
    static readonly string[] DataMarkers =
        { "settings.json", "games.json", "stream.json", "studio.json", "pinner.log" };

    /// <summary>
    /// All four conditions must hold: the folder exists, is not a reparse point, has no
    /// VELLETOR.exe, and contains at least one marker file.
    /// </summary>
    public static bool HoldsData(string dir)
        => Directory.Exists(dir) && !IsLink(dir)
        && !File.Exists(Path.Combine(dir, ProgramExe))
        && DataMarkers.Any(f => File.Exists(Path.Combine(dir, f)));

    public static string LocalAppData
        => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The names the data folder has gone by under MELVITRA: where it
    /// began, where it was for a version, and where it is now.</summary>
    public static string Old(string localAppData) => Path.Combine(localAppData, "MELVITRA", OldName);
    public static string Moved(string localAppData) => Path.Combine(localAppData, "MELVITRA", MovedName);
    public static string New(string localAppData) => Path.Combine(localAppData, "MELVITRA", NewName);

    /// <summary>The program's own folder, which carries the data folder's
    /// second name.</summary>
    public static string ProgramFolder(string localAppData) => Moved(localAppData);

    /// Resolve picks the folder to read, newest name first, and never
    /// creates: the new folder if it exists, else a legacy folder holding
    /// data, else the new folder's path.
    public static string Resolve(string localAppData)
        => Directory.Exists(New(localAppData)) ? New(localAppData)
         : Legacy(localAppData)                  ?? New(localAppData);

    public static string Resolve() => Resolve(LocalAppData);

    /// Where the data was before this version: its second name, when that
    /// folder holds data and no program, or OldName. Nothing when the new
    /// folder already exists, and never a junction.
    public static string? Legacy(string localAppData)
    {
        // Once the new folder exists there is nothing to look back at, even if the older folders
        // still hold data.
        if (Directory.Exists(New(localAppData))) return null;
        // The second name comes first because it is the more recent of the two older names.
        if (HoldsData(Moved(localAppData))) return Moved(localAppData);
        var old = Old(localAppData);
        // The oldest folder needs no marker file, only to exist and not be a link.
        return Directory.Exists(old) && !IsLink(old) ? old : null;
    }

    /// A junction or reparse point is a pointing, not existing data under
    /// the old name.
    public static bool IsLink(string dir)
    {
        // If the attributes cannot be read, for example because the path is missing or access is
        // denied, the folder is treated as not a link.
        try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
        catch { return false; }
    }

    /// True when the folder is one of the two data folders themselves, which
    /// is how the program tells it is living in the right place.
    public static bool IsDataFolder(string dir)
    {
        // Trailing backslashes are trimmed so "...\X3D Pinner\" still matches. The comparison
        // ignores case and recognises only backslash separators.
        var d = dir.TrimEnd('\\');
        return d.EndsWith("\\MELVITRA\\X3D Pinner", StringComparison.OrdinalIgnoreCase)
            || d.EndsWith("\\MELVITRA\\VELLETORSettings", StringComparison.OrdinalIgnoreCase)
            || d.EndsWith("\\MELVITRA\\VELLETORSettings", StringComparison.OrdinalIgnoreCase);
    }
}
