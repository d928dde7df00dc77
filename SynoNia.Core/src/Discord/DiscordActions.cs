using SynoNia.Core.Talkie;

namespace SynoNia.Core.Discord;

/// <summary>
/// One of Discord's own actions a global shortcut can trigger: the key Discord's web app answers
/// to, or opening the Discord page.
/// </summary>
public sealed record DiscordAction(string Id, string Label, CdpKey? Key, bool OpensDiscord = false);

/// <summary>The Discord actions Settings offers shortcuts for, with the keys Discord's web app knows them by.</summary>
public static class DiscordActions
{
    private const HotkeyModifiers CtrlShift = HotkeyModifiers.Control | HotkeyModifiers.Shift;

    public static IReadOnlyList<DiscordAction> All { get; } =
    [
        new("mute", "Mute or unmute your microphone", Press(CtrlShift, 'M')),
        new("deafen", "Deafen or undeafen (all sound off)", Press(CtrlShift, 'D')),
        new("answer", "Answer an incoming call", Press(HotkeyModifiers.Control, 0x0D)),
        new("decline", "Decline an incoming call", Press(HotkeyModifiers.None, 0x1B)),
        new("voice-channel", "Go back to your voice channel", Press(HotkeyModifiers.Control | HotkeyModifiers.Alt, 'A')),
        new("emoji", "Open the emoji picker", Press(HotkeyModifiers.Control, 'E')),
        new("settings", "Open Discord's user settings", Press(HotkeyModifiers.Control, 0xBC)),
        new("window", "Show the Discord page", null, OpensDiscord: true),
    ];

    /// <summary>The action with this id, or null.</summary>
    public static DiscordAction? Find(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>The actions about you in a call: your microphone, and answering or declining a call.</summary>
    public static bool IsVoice(string id) => id is "mute" or "answer" or "decline";

    private static CdpKey Press(HotkeyModifiers modifiers, int virtualKey) =>
        DiscordKeys.ForHotkey(new Hotkey(modifiers, virtualKey));
}
