using System;
using System.Collections.Generic;
using System.Linq;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels;

/// <summary>Filter look presets — reusable effects piles, keyed by name.
/// Save and Delete go through the write callback supplied by the owner.</summary>
public sealed class FilterPresetStore
{
    private readonly Func<IReadOnlyList<FilterPreset>> _all;
    private readonly Action<string, List<LayerFilter>?> _write;
    public FilterPresetStore(Func<IReadOnlyList<FilterPreset>> all,
        Action<string, List<LayerFilter>?> write)
    { _all = all; _write = write; }

    public IReadOnlyList<FilterPreset> All => _all();
    public void Save(string name, List<LayerFilter> filters) => _write(name, filters);
    /// <summary>
    /// A null filter list tells the write callback to remove the named preset rather than save it.
    /// </summary>
    public void Delete(string name) => _write(name, null);   // null = delete

    /// <summary>Next free generic name (Look 1, Look 2, …).</summary>
    public string FreeName()
    {
        // Counting starts at 1 and stops at the first gap, so with "Look 1" and "Look 3" saved
        // this returns "Look 2". The name match is exact and case-sensitive, and each step
        // re-reads All.
        var n = 1;
        while (All.Any(p => p.Name == "Look " + n)) n++;
        return "Look " + n;
    }
}
