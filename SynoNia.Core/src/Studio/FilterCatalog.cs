using System.Globalization;

namespace SynoNia.Core.Studio;

/// <summary>The layer filters the studio knows, and the rules that keep filter lists sound.</summary>
public static class FilterCatalog
{
    /// <summary>The kind of the chroma-key filter, with the settings color, similarity, smoothness and spill.</summary>
    public const string ChromaKeyKind = "chromaKey";

    /// <summary>Every filter, grouped for the "Add effect" menu, with the values a new one starts with.</summary>
    public static readonly IReadOnlyList<FilterInfo> All =
    [
        new(ChromaKeyKind, "Chroma key", "Cut out", "Makes a green (or any) screen transparent.",
            new() { ["color"] = "#00FF00", ["similarity"] = "0.4", ["smoothness"] = "0.08", ["spill"] = "0.1" }),
        new("lumaKey", "Luma key", "Cut out", "Makes the darkest or brightest parts transparent.",
            new() { ["low"] = "0", ["high"] = "0.1", ["smoothness"] = "0.05" }),
        new("colorCorrection", "Colour correction", "Colour", "Brightness, contrast, saturation and gamma.",
            new() { ["brightness"] = "0", ["contrast"] = "0", ["saturation"] = "0", ["gamma"] = "0" }),
        new("opacity", "Opacity", "Colour", "Lets what is under the layer show through.",
            new() { ["opacity"] = "1" }),
        new("blur", "Blur", "Effects", "Softens the picture.", new() { ["radius"] = "8" }),
        new("sharpen", "Sharpen", "Effects", "Brings out edges.", new() { ["amount"] = "0.3" }),
    ];

    /// <summary>The filter of this kind; an unknown kind gets its own name and the group "Other".</summary>
    public static FilterInfo Of(string kind) =>
        All.FirstOrDefault(f => f.Kind == kind) ?? new FilterInfo(kind, kind, "Other", "", new());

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

/// <summary>
/// One filter the studio knows: its kind, its name and group in the menu, a line about it, and
/// the values a new one starts with.
/// </summary>
public sealed record FilterInfo(string Kind, string Name, string Group, string About, Dictionary<string, string> Defaults);
