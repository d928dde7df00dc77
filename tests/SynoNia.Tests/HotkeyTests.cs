/*
 * Checks Hotkey. Parse accepts one key with modifiers in any case and order, drops repeated
 * modifiers and writes them back in a fixed order starting with Ctrl. FromKeyPress builds a hotkey
 * from a virtual-key code and modifier flags.
 */
using Xunit;
using SynoNia.Core.Talkie;

namespace SynoNia.Tests;

public class HotkeyTests
{
    [Theory]
    [InlineData("Alt+F4", "Alt+F4")]
    [InlineData("shift + ctrl + home", "Ctrl+Shift+Home")]
    [InlineData("Win+Ctrl+Ctrl+f24", "Ctrl+Win+F24")]
    [InlineData("Ctrl+a", "Ctrl+A")]
    [InlineData("Alt+NumPad7", "Alt+NumPad7")]
    [InlineData("Pause", "Pause")]                 // not a typing key: no modifier needed
    [InlineData("A", null)]
    [InlineData("Shift+7", null)]                  // Shift alone still types
    [InlineData("Ctrl+A+B", null)]                 // a second key
    [InlineData("Ctrl++A", null)]
    [InlineData("Ctrl+Alt", null)]
    [InlineData("Ctrl+F25", null)]
    [InlineData("Ctrl+NumPad10", null)]
    [InlineData("Ctrl+Shift+Alt+Win+Ctrl+Shift+Alt+Win+Home", null)]  // over 40 characters
    public void Parse_reads_the_settings_spelling(string text, string? expected) =>
        Assert.Equal(expected, Hotkey.Parse(text)?.ToString());

    /// <summary>
    /// 0x10 is the Windows virtual key for Shift and 0x41 is A. A typing key needs a modifier, and
    /// every accepted key must parse back from its own text.
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.Control, 0x10, false)]    // a bare modifier press has no name
    [InlineData(HotkeyModifiers.None, 0x41, false)]
    [InlineData(HotkeyModifiers.Win, 0x41, true)]
    [InlineData(HotkeyModifiers.None, 0x6F, true)]
    [InlineData(HotkeyModifiers.Shift, 0x66, true)]
    public void FromKeyPress_refuses_unnamed_and_bare_typing_keys_and_round_trips(HotkeyModifiers mods, int vk, bool accepted)
    {
        var key = Hotkey.FromKeyPress(mods, vk);
        Assert.Equal(accepted, key != null);
        if (key != null) Assert.Equal(key, Hotkey.Parse(key.ToString()));
    }
}
