namespace SynoNia.Core.Talkie;

/// <summary>Hotkey modifiers as the Win32 MOD_ flags RegisterHotKey takes.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}
