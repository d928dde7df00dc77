namespace SynoNia.Core.Games;

/// <summary>
/// Persisted per game; the art and playtime fields are caches filled in later, not set when the
/// entry is created.
/// </summary>
public sealed class GameEntry
{
    /// <summary>
    /// A fresh Guid only for new entries; a loaded entry keeps its stored Id through the setter.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string ExePath { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int? SteamAppId { get; set; }
    public string Launcher { get; set; } = "";

    /// <summary>Where the tile art on disk comes from (path to png/jpg/ico). Null until resolved.</summary>
    public string? ArtPath { get; set; }
    /// <summary>
    /// The Steam app id <see cref="ArtPath"/> was resolved for. Re-resolved whenever this
    /// no longer matches <see cref="SteamAppId"/>, so a late-detected shortcut picks it up.
    /// </summary>
    public int? ArtAppId { get; set; }
    /// <summary>
    /// Set once the Steam grid search has run for the current app id, so a game with NO
    /// art is not re-scanned on every refresh.
    /// </summary>
    public bool ArtSearched { get; set; }
    /// <summary>
    /// The art was saved into MELVITRA HQ's own cache rather than found in an install folder.
    /// </summary>
    public bool ArtIsMine { get; set; }
    /// <summary>The game's Epic app name.</summary>
    public string? EpicAppName { get; set; }

    /// <summary>
    /// Minutes played as counted locally - running time MELVITRA HQ saw, banked here so hours do
    /// not vanish when MELVITRA HQ restarts.
    /// </summary>
    public int MinutesPlayed { get; set; }
    /// <summary>
    /// Minutes from Steam, shown when they are more than the local count.
    /// </summary>
    public int SteamMinutes { get; set; }
    /// <summary>When the game was last played.</summary>
    public DateTimeOffset? LastPlayedAt { get; set; }

    /// <summary>
    /// Steam and local counts are not added together, so the larger of the two is shown; e.g. Steam
    /// 600 and local 90 shows 600.
    /// </summary>
    public int TotalMinutes => Math.Max(SteamMinutes, MinutesPlayed);
    /// <summary>Where the shown number comes from, for the card's tooltip.</summary>
    public string PlaytimeSource => SteamMinutes <= 0 || SteamMinutes < MinutesPlayed
        ? (MinutesPlayed > 0 ? "counted by MELVITRA HQ" : "")
        : "from Steam";

    /// <summary>
    /// Defaults apply only when a stored entry lacks the value; AddedAt uses local time with its
    /// offset.
    /// </summary>
    public string Category { get; set; } = "Game";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
}
