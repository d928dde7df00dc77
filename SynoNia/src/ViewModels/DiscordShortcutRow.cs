using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>One Discord action in Settings, with the shortcut that triggers it.</summary>
public partial class DiscordShortcutRow : ObservableObject
{
    [ObservableProperty]
    private string hotkey;

    public DiscordShortcutRow(string id, string label, string hotkey)
    {
        Id = id;
        Label = label;
        // Writes the backing field, so no change notification fires during construction.
        this.hotkey = hotkey;
    }

    public string Id { get; }
    public string Label { get; }

    /// <summary>
    /// The recorder box's Tag, handed back to SettingsViewModel.SetHotkey: the hotkey command
    /// id, so it never clashes with the Talkie tags "mute", "deafen" and "ptt".
    /// </summary>
    public string Tag => HotkeyService.DiscordAction + Id;
}
