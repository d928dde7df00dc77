/*
 * Builds the home screen's grid of game tiles from the shared games document. It narrows the tiles
 * by search text and a platform filter, then splits them into groups by launcher, by drive, or
 * into one flat list. Refresh rebuilds every tile in case-insensitive name order, recounts the
 * platform totals, regroups, and re-samples status. Changing the filter, search or view mode only
 * reruns the grouping step over the existing tiles. Service events are posted to the WPF
 * dispatcher, and the Add and Scan dialogs are opened through the main window's view model.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// Home: the Games Manager — a searchable, filterable, grouped grid of all
/// added games.
/// </summary>
public partial class GamesViewModel : ObservableObject
{
    private readonly AppServices _s;
    public double TileHeight => TileWidth; // single-ratio cards: width == height
    /// <summary>
    /// With the default width of 200 this gives 112.5; a width of 240 gives 135.
    /// </summary>
    public double ArtHeight => TileWidth * 9.0 / 16.0; // 16:9 art area above the text

    public GamesViewModel(AppServices s)
    {
        _s = s;
        // Each handler posts its work to the application dispatcher instead of running inline, so
        // collections and properties change on the UI thread; if Application.Current is null,
        // nothing is queued.
        s.Ticked += _ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(RefreshStatus));
        s.GamesChanged += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(Refresh));
        // The label carries the number of scan results that still need a choice, so 3 pending
        // gives "Scan (3)" and 0 gives plain "Scan".
        s.ScanCompleted += r => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            ScanLabel = r.NeedsChoice.Count > 0 ? $"Scan ({r.NeedsChoice.Count})" : "Scan");
    }

    public System.Collections.ObjectModel.ObservableCollection<GameTileViewModel> AllTiles { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<GameGroupViewModel> Groups { get; } = new();

    [ObservableProperty] private string emptyHint = "";
    [ObservableProperty]
    private double tileWidth = 200;
    [ObservableProperty]
    private string viewMode = "Launcher";
    [ObservableProperty] private string filterPlatform = "All";
    [ObservableProperty] private string searchText = "";
    /// <summary>
    /// Filled by UpdateCounts; StandaloneCount excludes only Steam and Epic Games, so tiles with an
    /// Xbox launcher are counted there.
    /// </summary>
    [ObservableProperty] private int totalCount, steamCount, epicCount, standaloneCount, appCount;
    [ObservableProperty] private string scanLabel = "Scan";

    /// <summary>
    /// These setters regroup the tiles already in AllTiles and do not rebuild them from the
    /// document.
    /// </summary>
    partial void OnViewModeChanged(string value) => ApplyGroupingAndFilter();
    partial void OnFilterPlatformChanged(string value) => ApplyGroupingAndFilter();
    partial void OnSearchTextChanged(string value) => ApplyGroupingAndFilter();

    /// <summary>
    /// TileHeight and ArtHeight are computed with no backing field, so the change must be raised by
    /// hand for bindings to update.
    /// </summary>
    partial void OnTileWidthChanged(double value)
    {
        OnPropertyChanged(nameof(TileHeight));
        OnPropertyChanged(nameof(ArtHeight));
    }

    public event System.Action<GameEntry>? OpenRequested;

    [RelayCommand]
    public void SetFilter(string filter) => FilterPlatform = filter;

    /// <summary>
    /// Null when there is no main window or its DataContext is not a MainViewModel; AddGame and
    /// Scan then do nothing.
    /// </summary>
    private MainViewModel? Shell => System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;

    [RelayCommand]
    public void AddGame() => Shell?.ShowAddGame(_ => Refresh());

    [RelayCommand]
    public void Scan() => Shell?.ShowScan(() =>
    {
        // After the dialog closes, the count comes from the service's pending choices rather than
        // from a scan result.
        ScanLabel = _s.PendingChoices.Count > 0 ? $"Scan ({_s.PendingChoices.Count})" : "Scan";
        Refresh();
    });

    public void Refresh()
    {
        // Every tile is recreated on each refresh, so any state held on an old tile is dropped.
        AllTiles.Clear();
        foreach (var g in _s.Doc.Games.OrderBy(g => g.Name, System.StringComparer.OrdinalIgnoreCase))
            AllTiles.Add(new GameTileViewModel(_s, g, this));
        UpdateCounts();
        ApplyGroupingAndFilter();
        RefreshStatus();
    }

    private void UpdateCounts()
    {
        TotalCount = AllTiles.Count;
        // Launcher names are compared ignoring case, but the "Application" category test is an
        // exact, case-sensitive match.
        SteamCount = AllTiles.Count(t => t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        EpicCount = AllTiles.Count(t => t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        StandaloneCount = AllTiles.Count(t => !t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && !t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        AppCount = AllTiles.Count(t => t.Category == "Application");
    }

    public void ApplyGroupingAndFilter()
    {
        var filtered = AllTiles.AsEnumerable();

        // A search made only of whitespace counts as no search; otherwise the trimmed text is
        // matched as a substring of the name or the process name.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var q = SearchText.Trim();
            filtered = filtered.Where(t => t.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase) || t.Entry.ProcessName.Contains(q, System.StringComparison.OrdinalIgnoreCase));
        }

        // Only "Steam", "Epic", "Standalone" and "Applications" narrow the list; "All" or any
        // other value leaves it unfiltered. "Epic" selects tiles whose launcher is "Epic Games".
        if (FilterPlatform.Equals("Steam", System.StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(t => t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        else if (FilterPlatform.Equals("Epic", System.StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(t => t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        else if (FilterPlatform.Equals("Standalone", System.StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(t => !t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && !t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application");
        else if (FilterPlatform.Equals("Applications", System.StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(t => t.Category == "Application");

        // Materialized once, so the grouping passes below do not re-run the filter chain.
        var list = filtered.ToList();
        Groups.Clear();

        if (ViewMode.Equals("Drive", System.StringComparison.OrdinalIgnoreCase))
        {
            // Hard Drive mode: alphabetical grouping across all drives
            var driveGroups = list.GroupBy(t => LauncherDetector.GetDriveLabel(t.Entry.ExePath)).OrderBy(g => g.Key);
            // The drive label serves as both the group id and the title, and groups are sorted by
            // that label; a drive with no matching tiles gets no group.
            foreach (var g in driveGroups)
                Groups.Add(new GameGroupViewModel(g.Key, g.Key, "💾", g));
        }
        else if (ViewMode.Equals("Flat", System.StringComparison.OrdinalIgnoreCase))
        {
            // Combined list mode: all in one Flat Combined Section
            if (list.Count > 0)
                Groups.Add(new GameGroupViewModel("flat", "All Items", "📋", list));
        }
        else
        {
            // Launcher mode: separated groups
            var steamEntries = list.Where(t => t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application").ToList();
            // In this mode Xbox gets its own group, so the standalone group below also excludes
            // Xbox. Applications always go to their own group whatever their launcher, and an
            // empty group is never added.
            if (steamEntries.Count > 0) Groups.Add(new GameGroupViewModel("steam", "Steam Games", "🎮", steamEntries));

            var epicEntries = list.Where(t => t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application").ToList();
            if (epicEntries.Count > 0) Groups.Add(new GameGroupViewModel("epic", "Epic Games", "⚡", epicEntries));

            var xboxEntries = list.Where(t => t.Launcher.Equals("Xbox", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application").ToList();
            if (xboxEntries.Count > 0) Groups.Add(new GameGroupViewModel("xbox", "Xbox & Windows", "🎯", xboxEntries));

            var standaloneEntries = list.Where(t => !t.Launcher.Equals("Steam", System.StringComparison.OrdinalIgnoreCase) && !t.Launcher.Equals("Epic Games", System.StringComparison.OrdinalIgnoreCase) && !t.Launcher.Equals("Xbox", System.StringComparison.OrdinalIgnoreCase) && t.Category != "Application").ToList();
            if (standaloneEntries.Count > 0) Groups.Add(new GameGroupViewModel("standalone", "Standalone & Other Games", "💾", standaloneEntries));

            var appEntries = list.Where(t => t.Category == "Application").ToList();
            if (appEntries.Count > 0) Groups.Add(new GameGroupViewModel("apps", "Applications", "💻", appEntries));
        }

        // The hint is empty when something is shown. It says nothing matched when tiles exist but
        // were filtered out, and when there are no games at all it suggests pinning to the game
        // die only if the topology can pin.
        EmptyHint = list.Count == 0
            ? AllTiles.Count == 0
                ? _s.Topology.CanPin
                    ? "No games yet. Click Add game to pin one to " + _s.Topology.GameDieName + "."
                    : "No games yet. Click Add game, or Scan."
                : "No matching games or applications found."
            : "";
    }

    /// <summary>Re-sample status on every tile (called on the daemon's tick).</summary>
    public void RefreshStatus()
    {
        // Only existing tiles are re-sampled; grouping and counts are left as they are.
        foreach (var t in AllTiles) t.RefreshStatus();
    }

    /// <summary>
    /// Raises OpenRequested with the given entry; nothing happens if no handler is attached.
    /// </summary>
    internal void RequestOpen(GameEntry g) => OpenRequested?.Invoke(g);
}
