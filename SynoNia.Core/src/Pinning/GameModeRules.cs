namespace SynoNia.Core.Pinning;

/// <summary>How game mode compares process names: without ".exe", in any case.</summary>
public static class GameModeRules
{
    /// <summary>The names as a case-insensitive set, each without ".exe"; blanks are left out.</summary>
    public static IReadOnlySet<string> Names(IEnumerable<string> names) =>
        names.Select(Bare).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>"Game.exe" → "Game".</summary>
    public static string Bare(string name)
    {
        name = name.Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
