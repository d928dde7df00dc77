namespace SynoNia.Core.Storage;

/// <summary>
/// Where everything that belongs to this pinner lives, as one place.
///
/// The settings sit in the root; the throw-away working copies live under
/// Cache and can be cleared without losing anything; each browser is kept
/// apart from the others under Browser; and media comes in under Media.
/// The folder itself is the one you chose.
///
/// A folder from an earlier version is still found where it has not
/// been moved yet, and is brought along when a start moves it
/// (LayoutMove); nothing is lost while that is waiting.
/// </summary>
public sealed class DataLayout
{
    public const string DatabaseName = "SPKRHQ.db";

    public DataLayout(string dataDir) => Root = dataDir;

    /// <summary>The layout over the folder this user keeps it in.</summary>
    public static DataLayout Current => new(DataFolders.Resolve());

    public string Root { get; }

    /// <summary>The database file.</summary>
    public string Database => Path.Combine(Root, DatabaseName);

    // Browser working copies. Each browser keeps its own, so a run of one
    // cannot leave the others' browsers half-written or locked.
    public string TalkieBrowser => Pick(Moves.TalkieBrowser);
    public string DiscordBrowser => Pick(Moves.DiscordBrowser);
    public string StudioBrowser => Pick(Moves.StudioBrowser);
    /// <summary>
    /// Twitch has no old place, so it is never picked between two.
    /// </summary>
    public string TwitchBrowser => Path.Combine(Root, "Browser\\Twitch");

    // Media gets a place of its own, no longer under "studio".
    public string Media => Pick(Moves.Media);

    // Everything in Cache can be made again.
    public string Cache => Path.Combine(Root, "Cache");
    public string Art => Pick(Moves.Art);
    /// <summary>
    /// Overlays sits under Cache, whichever place Cache resolves to; it has no old name to fall
    /// back on.
    /// </summary>
    public string Overlays => Path.Combine(Cache, "overlays");
    public string Licences => Pick(Moves.Licences);
    public string Ffmpeg => Pick(Moves.Ffmpeg);
    public string HelperSetup => Pick(Moves.HelperSetup);
    public string DiscordHideList => Path.Combine(Cache, "discord-hide.txt");
    public string LinkRequest => Path.Combine(Cache, "link-request.txt");
    public string CheckupResult => Path.Combine(Cache, "checkup-result.json");

    // Logs the program keeps for itself (the shared log, the self-test
    // result).
    public string Logs => Path.Combine(Root, "Logs");
    /// <summary>
    /// The log keeps its old name only while the new file does not exist yet; once both exist, the
    /// new one wins.
    /// </summary>
    public string LogFile => File.Exists(Path.Combine(Root, Moves.Log.From)) && !File.Exists(Path.Combine(Root, Moves.Log.To))
        ? Path.Combine(Root, Moves.Log.From)
        : Path.Combine(Root, Moves.Log.To);
    public string SelfTest => Path.Combine(Logs, "selftest.txt");

    /// <summary>Previous downloads and copies of the settings kept on request.</summary>
    public string Backup => Path.Combine(Root, "Backup");
    /// <summary>Downloaded update packages.</summary>
    public string Updates => Path.Combine(Root, "updates");
    /// <summary>The levels as the helper publishes them.</summary>
    public string Sensors => Path.Combine(Root, "sensors.json");

    /// <summary>
    /// The new place of something; the one it still lives at when the move
    /// has not happened yet. Whichever exists is the one in use; with
    /// neither, the new place is where it will be kept.
    /// </summary>
    private string Pick((string From, string To) move)
    {
        // The new place is checked first, so when both exist the old one is ignored, as LayoutMove
        // does.
        var to = Path.Combine(Root, move.To);
        var from = Path.Combine(Root, move.From);
        if (Directory.Exists(to)) return to;
        if (Directory.Exists(from)) return from;   // not moved yet: the old place
        return to;                                 // fresh folder: the new place
    }

    /// <summary>
    /// What a start of the program looks at in your folder: the names
    /// things had and the names they keep now, and the throw-away ones it no
    /// longer asks for. Everything else in the folder is left to its own.
    /// </summary>
    public static class Moves
    {
        public static readonly (string From, string To) TalkieBrowser = ("webview", "Browser\\Talkie");
        public static readonly (string From, string To) DiscordBrowser = ("discord-web", "Browser\\Discord");
        public static readonly (string From, string To) StudioBrowser = ("studio-web", "Browser\\Studio");
        public static readonly (string From, string To) Media = ("studio-media", "Media");
        public static readonly (string From, string To) Art = ("art", "Cache\\art");
        public static readonly (string From, string To) Licences = ("licences", "Cache\\licences");
        public static readonly (string From, string To) Ffmpeg = ("ffmpeg", "Cache\\ffmpeg");
        public static readonly (string From, string To) HelperSetup = ("helper-setup", "Cache\\helper-setup");
        /// <summary>
        /// The log is a file, not a folder, so it is read directly in LogFile rather than through
        /// Pick.
        /// </summary>
        public static readonly (string From, string To) Log = ("pinner.log", "Logs\\spkrhq.log");

        /// <summary>The folders, as where they were and where they belong.</summary>
        public static readonly (string From, string To)[] Folders =
        {
            TalkieBrowser, DiscordBrowser, StudioBrowser, Media, Art, Licences, Ffmpeg, HelperSetup,
        };
        /// <summary>
        /// Each file keeps its old name at the root; a file whose new name already exists is
        /// dropped rather than moved.
        /// </summary>
        public static readonly (string From, string To)[] Files =
        {
            Log,
            ("pinner.log.1", "Logs\\spkrhq.log.1"),
            ("selftest.txt", "Logs\\selftest.txt"),
            ("discord-hide.txt", "Cache\\discord-hide.txt"),
            ("LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt", "Cache\\licences\\LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt"),
        };
        /// <summary>Things that existed once and are no longer made; a locked one stays until it can go.</summary>
        public static readonly string[] JunkFolders = { "studio-web-test", "studio-overlays" };
        /// <summary>
        /// These are removed outright, not moved; their current counterparts under Cache are made
        /// again when needed.
        /// </summary>
        public static readonly string[] JunkFiles = { "link-request.txt", "checkup-result.json", "LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt.tmp" };
    }
}
