using Microsoft.Win32;

namespace SynoNia.Win32;

/// <summary>
/// Sets one DWORD and hands back what stood before, as text an Undo can give to
/// <see cref="Restore"/>: the old number, or "missing" when the value did not exist.
/// </summary>
public static class RegistryDword
{
    public const string Missing = "missing";

    public static string Set(RegistryKey root, string path, string name, int value)
    {
        using var key = root.CreateSubKey(path, writable: true);
        string previous = key.GetValue(name) is int old ? old.ToString() : Missing;
        key.SetValue(name, value, RegistryValueKind.DWord);
        return previous;
    }

    /// <summary>Puts back what <see cref="Set"/> returned: deletes the value when it was missing.</summary>
    public static void Restore(RegistryKey root, string path, string name, string previous)
    {
        using var key = root.CreateSubKey(path, writable: true);
        if (previous == Missing) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, int.Parse(previous), RegistryValueKind.DWord);
    }
}
