using System.Text.RegularExpressions;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// The process names the old PowerShell pinning script watched: the quoted names in its
/// <c>@( ... )</c> lists and after its <c>-Name</c>/<c>-ProcessName</c> arguments, each without
/// ".exe", once each in the order they appear.
/// </summary>
public static partial class LegacyImport
{
    [GeneratedRegex(@"@\(([^)]*)\)|-(?:Process)?Name\s+((?:[^\s,]+\s*,\s*)*[^\s,|;)]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Lists();

    [GeneratedRegex(@"'([^']+)'|""([^""]+)""|([^\s,'""]+)")]
    private static partial Regex Items();

    /// <summary>The names; empty when the script is not there or cannot be read.</summary>
    public static IReadOnlyList<string> ReadScript(string path)
    {
        string text;
        try { text = File.ReadAllText(path); }
        catch { return []; }

        var names = new List<string>();
        foreach (Match list in Lists().Matches(text))
        {
            var items = list.Groups[1].Success ? list.Groups[1].Value : list.Groups[2].Value;
            foreach (Match item in Items().Matches(items))
            {
                var name = item.Value.Trim('\'', '"').Trim();
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
                // Variables, paths and switches are not process names.
                if (name.Length == 0 || name.IndexOfAny(['$', '\\', '/', ':', '-', '(']) == 0 || name.Contains('\\')) continue;
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
        }
        return names;
    }
}
