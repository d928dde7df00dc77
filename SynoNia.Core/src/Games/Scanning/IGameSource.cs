namespace SynoNia.Core.Games.Scanning;

/// <summary>One installed game as a source knows it: its name and folder, and, where the source
/// says so, its Steam app id and the exe that starts it.</summary>
public sealed record GameInstall(string Name, string InstallDir, int? SteamAppId = null, string? ExePath = null);

/// <summary>A place installed games are listed: a launcher's library, the registry, a folder.</summary>
public interface IGameSource
{
    /// <summary>The name results carry as their source (and their launcher).</summary>
    string Source { get; }

    /// <summary>Every install the source lists. May throw; the scanner reports it.</summary>
    IEnumerable<GameInstall> Find();
}

/// <summary>Reads the machine's registry (HKEY_LOCAL_MACHINE) for the sources that keep their
/// installs there.</summary>
public interface IInstallRegistry
{
    /// <summary>The names of the key's subkeys; empty when the key is missing.</summary>
    IReadOnlyList<string> SubKeys(string keyPath);

    /// <summary>A string value of the key; null when it is missing.</summary>
    string? Value(string keyPath, string valueName);
}
