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
