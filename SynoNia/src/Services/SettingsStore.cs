/*
 * Keeps the app's preferences as one flat object, stored as indented JSON under the "settings"
 * document of the given docs store. Loading never throws: a missing, null or unreadable document
 * yields a new object with its initializer defaults. Saving is skipped in a snapshot run.
 */
using System.Text.Json;
using SynoNia.Core.Storage;

namespace SynoNia.Services;

/// <summary>
/// Each initializer is what a fresh install sees. System.Text.Json keeps it for any property absent
/// from the stored JSON, so a newly added property gets its default on old files, while a renamed
/// one loses its stored value.
/// </summary>
public sealed class AppSettings
{
    public bool Paused { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool FirstRunDone { get; set; }
    public bool LegacyTaskHandled { get; set; }
    public bool AmdSdkLicenseAccepted { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://downloads.example/x3d/dl/latest.yml";
    /// <summary>A server that answers every Twitch call in Twitch's place (stubs/TwitchServer); empty keeps Twitch's own addresses.</summary>
    public string TwitchUrl { get; set; } = "";
    public bool ScanOnStartup { get; set; } = true;
    public List<string> ScanFolders { get; set; } = new();
    public bool OpenWindowAtStartup { get; set; }
    public bool ScanFoldersSeeded { get; set; }
    public string Theme { get; set; } = "purple";
    public WindowPlacementData? Window { get; set; }
    public bool RailCollapsed { get; set; }
    public string TalkieMuteHotkey { get; set; } = "";
    public string TalkieDeafenHotkey { get; set; } = "";
    public bool HideTalkie { get; set; }
    public bool HideDiscord { get; set; }
    public bool StreamChatColumnOpen { get; set; } = true;
    public double StreamChatWidth { get; set; } = 320;
    public bool TalkieColumnHidden { get; set; }
    public bool TalkiePopups { get; set; } = true;
    public bool DiscordPopups { get; set; } = true;
    public string SideColumnChoice { get; set; } = "talkie";
    public bool SideColumnsSwapped { get; set; }
    public bool DiscordColumnPinned { get; set; }
    public bool DiscordOpenedBefore { get; set; }
    public bool DiscordInBackground { get; set; } = true;
    public string DiscordPushToTalkHotkey { get; set; } = "";
    public Dictionary<string, string> DiscordShortcuts { get; set; } = new();
    public string DiscordSkin { get; set; } = "";
    public string NoticeSound { get; set; } = "chime";
    public int NoticeVolume { get; set; } = 70;
    public bool AutostartDefaultApplied { get; set; }
    public string MelvitraCores { get; set; } = "automatic";
    public string MelvitraCpus { get; set; } = "";
    public int BackgroundCores { get; set; } = 2;
    public bool GameMode { get; set; }
    public bool GameModeEfficiency { get; set; } = true;
    public List<string> GameModeLeaveAlone { get; set; } = new();
}

public sealed class WindowPlacementData
{
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public bool Maximized { get; set; }
}

public sealed class SettingsStore
{
    /// <summary>
    /// Reads and writes share these options, and with default name matching the stored property
    /// names must match exactly.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private readonly IDocs _docs;

    public SettingsStore(IDocs docs) => _docs = docs;

    public AppSettings Load()
    {
        try
        {
            var text = _docs.Read("settings");
            // A document holding the JSON literal null deserializes to null and is replaced by
            // defaults.
            if (text != null) return JsonSerializer.Deserialize<AppSettings>(text, _json) ?? new AppSettings();
        }
        catch { /* corrupt: start fresh */ }
        // Any read or parse exception falls through to here, so a corrupt document is replaced
        // only in memory until the next Save.
        return new AppSettings();
    }

    public void Save(AppSettings s)
    {
        // A snapshot is a look around, not the agent's day: nothing it could write may touch
        // the real settings.
        if (AppServices.IsSnapshot) return;
        // Write is not guarded, so an exception from the docs store reaches the caller.
        _docs.Write("settings", JsonSerializer.Serialize(s, _json));
    }
}
