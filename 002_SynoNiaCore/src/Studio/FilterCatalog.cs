using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>The layer filters the studio knows, and the rules that keep filter lists sound.</summary>
public static class FilterCatalog
{
    /// <summary>The kind of the chroma-key filter, with the settings color, similarity, smoothness and spill.</summary>
    public const string ChromaKeyKind = "chromaKey";

    /// <summary>
    /// A clean copy of a filter list: no missing filters, no filters without a kind, and every
    /// filter with a settings dictionary. Null gives an empty list.
    /// </summary>
    public static List<LayerFilter> Normalize(List<LayerFilter>? filters) =>
        (filters ?? [])
            .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Kind))
            .Select(f => new LayerFilter { Kind = f.Kind, Applied = f.Applied, Settings = f.Settings ?? new() })
            .ToList();

    /// <summary>
    /// Folds the chroma key an older document kept on the layer into its filter list, as the
    /// first filter, and clears it. A layer that already has a chroma-key filter keeps that one.
    /// </summary>
    public static void TakeOldLook(SceneItem item)
    {
        if (item.Key is not { } key) return;
        item.Filters ??= [];
        if (item.Filters.All(f => f?.Kind != ChromaKeyKind))
        {
            item.Filters.Insert(0, new LayerFilter
            {
                Kind = ChromaKeyKind,
                Settings = new()
                {
                    ["color"] = key.Color,
                    ["similarity"] = key.Similarity.ToString(CultureInfo.InvariantCulture),
                    ["smoothness"] = key.Smoothness.ToString(CultureInfo.InvariantCulture),
                    ["spill"] = key.Spill.ToString(CultureInfo.InvariantCulture),
                },
            });
        }
        item.Key = null;
    }
}
