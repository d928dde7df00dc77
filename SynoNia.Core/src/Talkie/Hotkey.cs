namespace SynoNia.Core.Talkie;

/// <summary>
/// A global/push-to-talk hotkey as modifier flags plus one Win32 virtual key, with a
/// readable spelling.
/// </summary>
public sealed record Hotkey(HotkeyModifiers Modifiers, int VirtualKey)
{
    private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Pause"] = 0x13, ["ScrollLock"] = 0x91, ["Insert"] = 0x2D, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["Multiply"] = 0x6A, ["Add"] = 0x6B, ["Subtract"] = 0x6D,
        ["Decimal"] = 0x6E, ["Divide"] = 0x6F,
    };

    /// <summary>Display name of a virtual key (<c>"F5"</c>, <c>"NumPad3"</c>, <c>"Home"</c>, <c>"A"</c>, <c>"0"</c>).</summary>
    private static string? NameOf(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),     // A-Z
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),     // 0-9
        >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1),     // F1-F24
        >= 0x60 and <= 0x69 => "NumPad" + (vk - 0x60),    // numpad digits
        _ => Named.FirstOrDefault(p => p.Value == vk).Key,
    };

    /// <summary>Inverse of <see cref="NameOf"/>: accepts "F5", "NumPad7", "Home", and single "A"-"Z"/"0"-"9".</summary>
    private static int KeyOf(string name)
    {
        // A single letter or digit maps to its virtual key code, which is the uppercase ASCII code
        // (for example "a" gives 0x41).
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]))
            return char.ToUpperInvariant(name[0]);
        // For example, "F5" gives 0x70 + 4 = 0x74 and "F24" gives 0x87. "F0" and "F25" fall
        // through to the named keys and come back as 0.
        if (name.Length is 2 or 3 && (name[0] is 'F' or 'f') && int.TryParse(name.AsSpan(1), out var f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        // For example, "NumPad7" gives 0x60 + 7 = 0x67. Only one digit is accepted.
        if (name.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && name.Length == 7 && char.IsAsciiDigit(name[6]))
            return 0x60 + name[6] - '0';
        // An unknown name gives 0, which callers treat as "no key".
        return Named.GetValueOrDefault(name);
    }

    /// <summary>Letters and digits are refused unmodified: as a global hotkey they would eat normal typing.</summary>
    private static bool IsTypingKey(int vk) => vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A;

    /// <summary>
    /// The hotkey just pressed, or <see langword="null"/> for keys that can't be one (pure modifier
    /// presses, unnamed keys) or typing keys pressed without modifiers.
    /// </summary>
    public static Hotkey? FromKeyPress(HotkeyModifiers modifiers, int virtualKey)
    {
        // Keys with no display name are refused, so any accepted hotkey can be written back by
        // ToString and parsed again.
        if (NameOf(virtualKey) is null)
            return null;
        // Shift alone does not count as a modifier here, because Shift with a letter is still
        // ordinary typing.
        if (IsTypingKey(virtualKey) && (modifiers & (HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Win)) == 0)
            return null;
        return new(modifiers, virtualKey);
    }

    /// <summary>
    /// Parses the settings spelling (<c>"Alt+F4"</c>, <c>"Ctrl+F5"</c>,
    /// <c>"Shift+Home"</c>): any number of modifiers plus exactly one key name.
    /// <see langword="null"/> for anything else, including a second key, and by the same
    /// typing-key rule as <see cref="FromKeyPress"/>.
    /// </summary>
    public static Hotkey? Parse(string text)
    {
        // Length cap keeps parsing bounded; no valid spelling comes close to 40 characters.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 40)
            return null;
        var modifiers = HotkeyModifiers.None;
        var key = 0;
        // Modifiers may repeat and appear in any order. An empty part, as in "Ctrl++A", fails
        // KeyOf and rejects the whole text.
        foreach (var part in text.Split('+'))
        {
            var token = part.Trim();
            var flag = token.ToLowerInvariant() switch
            {
                "ctrl" => HotkeyModifiers.Control,
                "alt" => HotkeyModifiers.Alt,
                "shift" => HotkeyModifiers.Shift,
                "win" => HotkeyModifiers.Win,
                _ => HotkeyModifiers.None,
            };
            // A second key, or a key name that is not known, rejects the whole text.
            if (flag != HotkeyModifiers.None)
                modifiers |= flag;
            else if (key != 0 || (key = KeyOf(token)) == 0)
                return null;
        }
        // Text with only modifiers yields null. The rest passes through the same filters as a live
        // key press.
        return key == 0 ? null : FromKeyPress(modifiers, key);
    }

    /// <summary>Display form, e.g. <c>"Ctrl+Shift+NumPad3"</c>.</summary>
    public override string ToString()
    {
        // The modifier order is fixed, so "Shift+Ctrl+Home" is shown as "Ctrl+Shift+Home".
        Span<string> parts =
        [
            (Modifiers & HotkeyModifiers.Control) != 0 ? "Ctrl+" : "",
            (Modifiers & HotkeyModifiers.Alt) != 0 ? "Alt+" : "",
            (Modifiers & HotkeyModifiers.Shift) != 0 ? "Shift+" : "",
            (Modifiers & HotkeyModifiers.Win) != 0 ? "Win+" : "",
            NameOf(VirtualKey),
        ];
        return string.Concat(parts);
    }
}
