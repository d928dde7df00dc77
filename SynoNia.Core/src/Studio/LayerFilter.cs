namespace SynoNia.Core.Studio;

/// <summary>
/// One filter on a layer: its kind (a FilterCatalog kind), whether it is switched on, and its
/// values as strings by key.
/// </summary>
public sealed class LayerFilter
{
    public string Kind { get; set; } = "";
    public bool Applied { get; set; } = true;
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>A copy that shares nothing with this filter.</summary>
    public LayerFilter Copy() => new() { Kind = Kind, Applied = Applied, Settings = new(Settings) };
}

/// <summary>A saved filter list, reusable on any layer, known by its name.</summary>
public sealed class FilterPreset
{
    public string Name { get; set; } = "";
    public List<LayerFilter> Filters { get; set; } = [];
}

/// <summary>Filters copied from one layer, to paste on another; shared by every layer card.</summary>
public static class FilterClipboard
{
    public static List<LayerFilter> Filters { get; set; } = [];

    public static bool HasFilters => Filters.Count > 0;

    /// <summary>Copies of the copied filters, so pasting twice never shares a filter.</summary>
    public static List<LayerFilter> Paste() => Filters.Select(f => f.Copy()).ToList();
}
