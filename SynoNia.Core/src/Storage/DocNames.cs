namespace SynoNia.Core.Storage;

/// <summary>
/// The names of the documents the program keeps between sessions.
/// Folder docs keep a name as a file name.
/// </summary>
public static class DocNames
{
    public const string Settings = "settings";
    public const string Games = "games";
    public const string Stream = "stream";
    public const string Studio = "studio";
    public const string Checkup = "checkup";
    public const string Discord = "discord";

    /// <summary>The drivers feed as last read.</summary>
    public const string DriversFeed = "drivers-feed";

    /// <summary>
    /// What to get ready again after a game chosen under one loadout keeps running
    /// into others that want the settings swapped.
    /// </summary>
    public const string Resume = "resume";

    /// <summary>On disk every document is one JSON file with this ending.</summary>
    public static string FileName(string name) => name + ".json";

    /// <summary>Every name.</summary>
    public static readonly string[] All = { Settings, Games, Stream, Studio, Checkup, Discord, DriversFeed, Resume };
}
