using System.Xml.Linq;

namespace SynoNia.Core.Games;

/// <summary>
/// Box art for Game Pass games. A UWP/Xbox title ships its own tile pictures inside the
/// install folder, and <c>appxmanifest.xml</c> names them.
/// </summary>
public static class XboxArt
{
    /// <summary>
    /// Walks up from <paramref name="exePath"/> to the folder that holds the title's
    /// <c>appxmanifest.xml</c> (the executable itself sits up to a few levels beneath it,
    /// e.g. ...\Game\Game\Game.exe), then resolves the manifest's tile picture to a real
    /// file. Manifests name only the unscaled asset ("Assets\Tile.png"); the shipped file
    /// may carry a ".scale-100" style suffix.
    /// </summary>
    public static string? FindLocal(string exePath)
    {
        // No manifest within three folder levels means this is not treated as a packaged title, so
        // no art.
        var root = FolderWithManifest(exePath);
        if (root == null) return null;
        var manifest = Path.Combine(root, "appxmanifest.xml");
        List<string> names;
        // An unreadable manifest file gives null; NamesFromManifest itself already returns an
        // empty list for invalid XML.
        try { names = NamesFromManifest(File.ReadAllText(manifest)); } catch { return null; }

        foreach (var name in names)
        {
            // Manifest paths may use forward slashes; they are normalised to Windows separators
            // before joining with the root.
            var p = Path.Combine(root, name.Replace('/', '\\'));
            if (File.Exists(p)) return p;
            // Look for a scaled variant: Name.scale-*.ext
            try
            {
                var dir = Path.GetDirectoryName(p);
                var stem = Path.GetFileNameWithoutExtension(p);
                if (dir == null || !Directory.Exists(dir)) continue;
                // Matches files such as Tile.scale-100.png next to where Tile.png would be. The
                // longest full path is chosen, so "scale-200" outranks "scale-100" (same length)
                // only by sort stability; "scale-1000"-style longer names win outright.
                var hit = Directory.EnumerateFiles(dir, stem + ".scale-*" + Path.GetExtension(p))
                                   .OrderByDescending(f => f.Length).FirstOrDefault();
                if (hit != null) return hit;
            }
            catch { }
        }
        return null;
    }

    private static string? FolderWithManifest(string exePath)
    {
        var d = Path.GetDirectoryName(exePath);
        // Checks the exe's own folder and up to two parents; e.g. for C:\X\Game\Game\Game.exe it
        // tries C:\X\Game\Game, C:\X\Game, then C:\X.
        for (int i = 0; i < 3 && d != null; i++, d = Path.GetDirectoryName(d))
            if (File.Exists(Path.Combine(d, "appxmanifest.xml"))) return d;
        return null;
    }

    /// <summary>
    /// Picture names from the manifest, biggest presentation first: the Image, Wide310x150Logo
    /// and Square150x150Logo attributes, the &lt;Logo&gt; element, then Square44x44Logo.
    /// Matched by local name only, whatever the manifest's namespace.
    /// </summary>
    public static List<string> NamesFromManifest(string xml)
    {
        var names = new List<string>();
        XDocument doc;
        try { doc = XDocument.Parse(xml); } catch { return names; }
        // The order of this array is the preference order FindLocal tries names in; blank results
        // are skipped and a name already listed is not added twice.
        foreach (var pick in new[] { VisualElement("Image"),
                                     VisualElement("Wide310x150Logo"),
                                     VisualElement("Square150x150Logo"),
                                     ElementValue("Logo"),
                                     VisualElement("Square44x44Logo") })
            if (pick is { Length: > 0 } && !names.Contains(pick)) names.Add(pick);
        return names;

        string? VisualElement(string local)
        {
            // Returns the first matching attribute on any element in document order, so the first
            // VisualElements-style entry wins when several exist.
            foreach (var el in doc.Descendants())
                foreach (var a in el.Attributes())
                    if (a.Name.LocalName.Equals(local, StringComparison.OrdinalIgnoreCase)
                        && a.Value.Trim().Length > 0)
                        return a.Value.Trim();
            return null;
        }
        string? ElementValue(string local)
        {
            // Uses the element's text content, unlike the attribute lookups above.
            var el = doc.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals(local, StringComparison.OrdinalIgnoreCase));
            return el != null && el.Value.Trim().Length > 0 ? el.Value.Trim() : null;
        }
    }
}
