/*
 * Holds one named group of game tiles for the dashboard list. It copies the given tiles in their
 * enumeration order at construction and exposes an uppercase heading, a count label and an expand
 * toggle for the view.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;

namespace SynoNia.ViewModels;

/// <summary>
/// One collapsible group in the dashboard Installed Games list.
/// </summary>
public partial class GameGroupViewModel : ObservableObject
{
    public string Key { get; }
    public string Title { get; }
    /// <summary>
    /// Glyph shown beside the heading.
    /// </summary>
    public string Icon { get; }
    /// <summary>
    /// A null title yields an empty heading instead of throwing.
    /// </summary>
    public string TitleUpper => (Title ?? "").ToUpperInvariant();

    public ObservableCollection<GameTileViewModel> Tiles { get; } = new();

    public int Count => Tiles.Count;
    /// <summary>
    /// Only a count of exactly one is singular: 1 gives "1 item", while 0 gives "0 items".
    /// </summary>
    public string CountText => $"{Count} {(Count == 1 ? "item" : "items")}";

    /// <summary>
    /// Groups start expanded; ToggleExpand flips this, and the generated property raises the change
    /// notification.
    /// </summary>
    [ObservableProperty] private bool isExpanded = true;

    public GameGroupViewModel(string key, string title, string icon, IEnumerable<GameTileViewModel> tiles)
    {
        Key = key;
        Title = title;
        Icon = icon;
        foreach (var t in tiles) Tiles.Add(t);
    }

    [RelayCommand]
    public void ToggleExpand() => IsExpanded = !IsExpanded;
}
