using System.Text;
using System.Text.Json;

namespace SynoNia.Core.Games;

/// <summary>
/// Box art for Epic games. Epic has no picture files next to its launcher the way Steam
/// does, but the public store catalogue from <c>store-content-ipv4.ak.epicgames.com</c>
/// serves, per product slug, portrait posters. The slug is the game's name, lowercased
/// with spaces as hyphens.
/// </summary>
public static class EpicArt
{
    /// <summary>
    /// Lowercase letters and digits; spaces, hyphens, colons and underscores become hyphens -
    /// "Fortnite" → "fortnite", "ARC Raiders" → "arc-raiders", "Tom Clancy's Rainbow Six Siege" →
    /// "tom-clancys-rainbow-six-siege". Other punctuation is dropped.
    /// </summary>
    public static string SlugOf(string name)
    {
        // Letters and digits pass through, separators become hyphens, and anything else
        // (apostrophes, ampersands, dots) is dropped with no replacement, so "Tom Clancy's" joins
        // into "clancys".
        var sb = new StringBuilder();
        // A null name is treated as empty and yields an empty slug; ToLowerInvariant keeps the
        // result independent of the machine's culture.
        foreach (var c in (name ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (char.IsWhiteSpace(c) || c == '-' || c == ':' || c == '_') sb.Append('-');
        }
        // collapse runs of hyphens and trim them
        var parts = sb.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Splitting on hyphens with RemoveEmptyEntries then rejoining collapses "a - b" (three
        // hyphens in a row) to "a-b" and removes leading and trailing hyphens.
        return string.Join("-", parts);
    }

    /// <summary>The catalogue endpoint for one product.</summary>
    public static string PageUrl(string slug) =>
        "https://store-content-ipv4.ak.epicgames.com/api/en-US/content/products/" + slug;

    /// <summary>
    /// The portrait poster out of a product-page JSON.
    /// Epic files it as <c>portraitBackgroundImageUrl</c>; the first hit is the one.
    /// Falls back to the first 1200×1600 image.
    /// </summary>
    public static string? PickPortrait(string json)
    {
        try
        {
            // Any malformed JSON throws JsonException and the method returns null rather than a
            // partial guess.
            using var doc = JsonDocument.Parse(json);
            string? portrait = null, fallback = null;
            Walk(doc.RootElement, 0);

            void Walk(JsonElement node, int depth)
            {
                // The walk stops below depth 12 and stops descending entirely once a portrait is
                // found, so the first portraitBackgroundImageUrl in document order wins.
                if (depth > 12 || portrait != null) return;
                switch (node.ValueKind)
                {
                    case JsonValueKind.Object:
                        foreach (var p in node.EnumerateObject())
                        {
                            if (p.Value.ValueKind == JsonValueKind.String)
                            {
                                var v = p.Value.GetString() ?? "";
                                // Only absolute https image links count; relative paths and other
                                // schemes are skipped before the name check.
                                if (!v.StartsWith("https://", StringComparison.Ordinal)) continue;
                                if (!v.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                                    && !v.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                                // Matched case-insensitively on the property name; the return only
                                // leaves this object, and the depth check above then halts the
                                // rest of the walk.
                                if (p.Name.Equals("portraitBackgroundImageUrl", StringComparison.OrdinalIgnoreCase))
                                    { portrait = v; return; }
                                // Only the first 1200x1600 image is kept as fallback, and it is
                                // used only when no portrait key appears anywhere within the depth
                                // limit.
                                if (fallback == null && v.Contains("1200x1600"))
                                    fallback = v;
                            }
                            else Walk(p.Value, depth + 1);
                        }
                        break;
                    case JsonValueKind.Array:
                        foreach (var e in node.EnumerateArray()) Walk(e, depth + 1);
                        break;
                }
            }
            // Null when neither a portrait nor a 1200x1600 image was found.
            return portrait ?? fallback;
        }
        catch (JsonException) { return null; }
    }
}
