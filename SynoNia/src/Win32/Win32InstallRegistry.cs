using Microsoft.Win32;
using SynoNia.Core.Games.Scanning;

namespace SynoNia.Win32;

/// <summary>The install lists launchers keep under HKEY_LOCAL_MACHINE, read-only. A key that cannot
/// be opened reads as missing.</summary>
public sealed class Win32InstallRegistry : IInstallRegistry
{
    public IReadOnlyList<string> SubKeys(string keyPath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetSubKeyNames() ?? [];
        }
        catch { return []; }
    }

    public string? Value(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetValue(valueName) as string;
        }
        catch { return null; }
    }
}
