using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>One scene row in the Scenes panel (renameable inline).</summary>
public partial class SceneRow : ObservableObject
{
    [ObservableProperty]
    private string dropHint = ""; // Reorder indicator drawn by DropHintConverter ("", "above", "below", "into")

    public SceneRow(string id, string name)
    {
        Id = id;
        // Writes the backing field, so no change notification fires during construction.
        this.name = name;
    }

    public string Id { get; }
    [ObservableProperty]
    private string name;
    [ObservableProperty]
    private bool isLive;
    [ObservableProperty]
    private bool isRenaming; // Inline rename edit open
}

/// <summary>One layer in the scene panel.</summary>
public partial class LayerRow : ObservableObject
{
    public LayerRow(string itemId, string sourceId)
    {
        ItemId = itemId;
        SourceId = sourceId;
        // Text fields start empty rather than null.
        name = "";
        icon = "";
        state = "";
        dropHint = "";
    }

    public string ItemId { get; }
    public string SourceId { get; }
    /// <summary>The folder the row's item is in; empty at the top level and on folder rows.</summary>
    public string? FolderId { get; set; }
    [ObservableProperty]
    private string name;
    [ObservableProperty]
    private string icon; // Per-kind glyph (IconMap.Layer)
    [ObservableProperty]
    private bool visible;
    [ObservableProperty]
    private bool locked;
    [ObservableProperty]
    private string state;      // Human status
    [ObservableProperty]
    private bool hasProblem;   // Orange state treatment
    [ObservableProperty]
    private bool isRenaming;     // Inline rename edit open
    [ObservableProperty]
    private bool isFolder;       // Folder row (nesting + inline rename)
    /// <summary>
    /// Indent is computed from Depth, so a Depth change must also announce Indent or bound rows
    /// keep their old inset.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(Indent))]
    [ObservableProperty]
    private int depth;            // Nesting level
    [ObservableProperty]
    private bool collapsed;      // Children hidden
    [ObservableProperty]
    private string dropHint = ""; // Reorder indicator drawn by DropHintConverter ("", "above", "below", "into")

    /// <summary>
    /// Left margin grows 18 units per nesting level, e.g. depth 2 gives a left inset of 36.
    /// </summary>
    public Thickness Indent => new(Depth * 18, 0, 0, 0);
}
