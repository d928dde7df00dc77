/*
 * Turns a plain-text update manifest of "key: value" lines into an UpdateManifest record. Keys
 * match case-insensitively. It returns null when the version, url or sha256 entry is missing or
 * malformed.
 */
namespace SynoNia.Core.Update;


/// <summary>Plain "key: value" text manifest describing an update package.</summary>
public sealed record UpdateManifest(Version Version, string File, string Url, long Size, string Sha256, string Released, int Beta = 0, bool StartupInstall = true)
{
    public static UpdateManifest? Parse(string text)
    {
        var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var i = line.IndexOf(':');
            // The line splits at the first colon, so values such as URLs keep their later colons.
            // Lines with no key before a colon are ignored, and a repeated key keeps its last
            // value.
            if (i > 0) kv[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        if (!kv.TryGetValue("version", out var vText)) return null;
        var beta = Edition.ParseBeta(vText);
        // A suffix after '-' is only accepted when it yields a beta number.
        var dash = vText.IndexOf('-');
        // For "1.4.2-x", only "1.4.2" goes to Version.TryParse, and the manifest is rejected if
        // ParseBeta returned 0.
        if (!Version.TryParse(dash > 0 ? vText[..dash] : vText, out var v)
            || (dash > 0 && beta == 0)) return null;
        if (!kv.TryGetValue("url", out var url) || !kv.TryGetValue("sha256", out var sha) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
        long.TryParse(kv.GetValueOrDefault("size"), out var size);
        // The "bytes" key is used when "size" is absent, non-numeric or not positive.
        if (size <= 0) long.TryParse(kv.GetValueOrDefault("bytes"), out size);
        var startupText = kv.GetValueOrDefault("startup")?.ToLowerInvariant();
        // Only these four words turn startup install off. A missing or unrecognised value leaves
        // it on.
        var startup = startupText is "off" or "no" or "false" or "0" ? false : true;
        var file = kv.GetValueOrDefault("file");
        if (string.IsNullOrWhiteSpace(file)) file = Path.GetFileName(new Uri(url).AbsolutePath);
        // The hash is stored lowercased, and a missing release entry becomes an empty string.
        return new UpdateManifest(v, file, url, size, sha.ToLowerInvariant(), kv.GetValueOrDefault("released") ?? "", beta, startup);
    }
}
