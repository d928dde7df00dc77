namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// One game a scan found: its name, the exe picked for it (null when none), the other exes worth
/// offering, best first, its Steam app id and the source that found it ("Steam", "Epic Games",
/// "Xbox", "Ubisoft", "Folder", ...).
/// </summary>
public sealed record DiscoveredGame(string Name, string? ExePath, int? SteamAppId, string Source,
    IReadOnlyList<string> Candidates)
{
    /// <summary>The name the game's process runs under; null without an exe.</summary>
    public string? ProcessName => ExePath is null ? null : ExeResolver.ProcessNameOf(ExePath);
}

/// <summary>What a scan found: games to add, games whose exe is too close to call, games already in
/// the list, and the sources that failed, each as "source: reason".</summary>
public sealed record ScanResult(
    IReadOnlyList<DiscoveredGame> New,
    IReadOnlyList<DiscoveredGame> NeedsChoice,
    IReadOnlyList<DiscoveredGame> AlreadyAdded,
    IReadOnlyList<string> SourceErrors);
