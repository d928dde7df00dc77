using System.Text.Json;
using SynoNia.Core.Talkie;

namespace SynoNia.Core.Discord;

/// <summary>
/// One key press as the DevTools protocol's <c>Input.dispatchKeyEvent</c> takes it: the DOM key
/// and code, the Windows virtual key, and the protocol's own modifier bits.
/// </summary>
public sealed record CdpKey(string Key, string Code, int VirtualKey, int Modifiers);

/// <summary>Turns the app's hotkeys into key presses for Discord's page.</summary>
public static class DiscordKeys
{
    /// <summary>The protocol's modifier bits. They differ from Win32's MOD_ flags: Shift and Win/Meta swap places.</summary>
    private const int CdpAlt = 1, CdpCtrl = 2, CdpMeta = 4, CdpShift = 8;

    private static readonly Dictionary<int, (string Key, string Code)> Named = new()
    {
        [0x0D] = ("Enter", "Enter"), [0x1B] = ("Escape", "Escape"), [0x13] = ("Pause", "Pause"),
        [0x91] = ("ScrollLock", "ScrollLock"), [0x2D] = ("Insert", "Insert"), [0x24] = ("Home", "Home"),
        [0x23] = ("End", "End"), [0x21] = ("PageUp", "PageUp"), [0x22] = ("PageDown", "PageDown"),
        [0x6A] = ("*", "NumpadMultiply"), [0x6B] = ("+", "NumpadAdd"), [0x6D] = ("-", "NumpadSubtract"),
        [0x6E] = (".", "NumpadDecimal"), [0x6F] = ("/", "NumpadDivide"),
        [0xBC] = (",", "Comma"), [0xDE] = ("'", "Quote"), [0xBF] = ("/", "Slash"),
    };

    /// <summary>The press that stands for <paramref name="hotkey"/>, with its modifiers translated from MOD_ to the protocol's bits.</summary>
    public static CdpKey ForHotkey(Hotkey hotkey)
    {
        var m = hotkey.Modifiers;
        var modifiers = (m.HasFlag(HotkeyModifiers.Alt) ? CdpAlt : 0)
                        | (m.HasFlag(HotkeyModifiers.Control) ? CdpCtrl : 0)
                        | (m.HasFlag(HotkeyModifiers.Win) ? CdpMeta : 0)
                        | (m.HasFlag(HotkeyModifiers.Shift) ? CdpShift : 0);
        var vk = hotkey.VirtualKey;
        var (key, code) = vk switch
        {
            // A letter is typed in capitals while Shift is held.
            >= 0x41 and <= 0x5A => (m.HasFlag(HotkeyModifiers.Shift) ? ((char)vk).ToString() : char.ToLowerInvariant((char)vk).ToString(), "Key" + (char)vk),
            >= 0x30 and <= 0x39 => (((char)vk).ToString(), "Digit" + (char)vk),
            >= 0x70 and <= 0x87 => ("F" + (vk - 0x6F), "F" + (vk - 0x6F)),
            >= 0x60 and <= 0x69 => ((vk - 0x60).ToString(), "Numpad" + (vk - 0x60)),
            _ => Named.GetValueOrDefault(vk, ("Unidentified", "")),
        };
        return new CdpKey(key, code, vk, modifiers);
    }

    /// <summary>The parameters of <c>Input.dispatchKeyEvent</c> for one event type ("rawKeyDown", "keyUp").</summary>
    public static string Event(string type, CdpKey key) => JsonSerializer.Serialize(new
    {
        type,
        key = key.Key,
        code = key.Code,
        windowsVirtualKeyCode = key.VirtualKey,
        nativeVirtualKeyCode = key.VirtualKey,
        modifiers = key.Modifiers,
    });
}
