/*
 * Shows the PC-checkup results held by the checkup service, grouped by their Group value and
 * summed into a one-line summary. The constructor copies two saved toggles from the service
 * journal, subscribes to the service's Changed event, builds once and starts a refresh. Each
 * Changed event queues a full rebuild on the UI thread. Errors sent through Report and the open or
 * closed state of each row are kept by check id, so every rebuild restores them. Dispose removes
 * the event subscription.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Checkup;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// What the PC-checkup page looks like. It asks <see cref="CheckupService"/> for the
/// facts and paints them; it never queries the OS itself.
/// </summary>
public partial class CheckupViewModel : ObservableObject, IDisposable
{
    readonly CheckupService _svc;
    /// <summary>
    /// Last failure text for each check id; a later Report for the same id overwrites it.
    /// </summary>
    readonly Dictionary<string, string> _problems = new();

    public ObservableCollection<CheckGroupViewModel> Groups { get; } = new();

    [ObservableProperty] private string summary = "Looking at this PC…";
    [ObservableProperty] private string checkedText = "";
    [ObservableProperty] private bool isChecking;

    [ObservableProperty] private bool showDot;
    /// <summary>
    /// Writes the toggle straight through to the service.
    /// </summary>
    partial void OnShowDotChanged(bool value) => _svc.SetShowDot(value);

    [ObservableProperty] private bool driverNotices;
    /// <summary>
    /// Started without awaiting, so a failure here is not seen by the view model.
    /// </summary>
    partial void OnDriverNoticesChanged(bool value) => _ = _svc.SetDriverNoticesAsync(value);

    public CheckupViewModel(AppServices s)
    {
        _svc = s.Checkup;
        // These set the backing fields directly, so the change handlers do not run and do not
        // write the loaded values back to the service.
        showDot = _svc.Journal.ShowDot;
        driverNotices = _svc.Journal.DriverNotices;
        // Subscribed before the first refresh starts, so the refresh's own change triggers a
        // rebuild.
        _svc.Changed += OnChanged;
        Build();
        _ = CheckAgain();
    }

    // The expand/collapse flags live on the view model, so they survive a rebuild.
    readonly HashSet<string> _openWhy = new();
    readonly HashSet<string> _openDetails = new();

    private void Build()
    {
        // Copies each row's current expand flags into the sets before the rows are thrown away, so
        // an open row is still open after the rebuild.
        foreach (var g in Groups)
            foreach (var i in g.Items)
            {
                if (i.ShowWhy) _openWhy.Add(i.Item.Id); else _openWhy.Remove(i.Item.Id);
                if (i.ShowDetails) _openDetails.Add(i.Item.Id); else _openDetails.Remove(i.Item.Id);
            }
        Groups.Clear();
        var results = _svc.Results;
        // GroupBy keeps the order in which groups and items first appear in Results.
        foreach (var g in results.GroupBy(r => r.Group))
            Groups.Add(new CheckGroupViewModel(g.Key,
                g.Select(r => new CheckItemViewModel(_svc, this, r)
                {
                    ShowWhy = _openWhy.Contains(r.Id),
                    ShowDetails = _openDetails.Contains(r.Id),
                    Error = _problems.TryGetValue(r.Id, out var err) ? err : "",
                })));

        // With no results, Summary and CheckedText keep their previous values, at first "Looking
        // at this PC…".
        if (results.Count == 0) return;
        // An ignored check counts as fine whatever its state, and the other counts skip ignored
        // checks. For example, 3 Ok, 1 ignored Tip and 1 Attention gives "4 fine  ·  1 to look
        // at".
        var pass = results.Count(r => r.Ignored || r.State is CheckState.Ok or CheckState.Info);
        var tip = results.Count(r => !r.Ignored && r.State == CheckState.Tip);
        var bad = results.Count(r => !r.Ignored && r.State == CheckState.Attention);
        var unsure = results.Count(r => !r.Ignored && r.State == CheckState.Unknown);
        Summary = string.Join("  ·  ", new[]
        {
            $"{pass} fine",
            tip > 0 ? $"{tip} tip{(tip == 1 ? "" : "s")}" : null,
            bad > 0 ? $"{bad} to look at" : null,
            unsure > 0 ? $"{unsure} not checked" : null,
        }.Where(x => x != null));
        // Empty when the service has no CheckedAt time.
        CheckedText = _svc.CheckedAt is { } t ? $"Checked at {t:HH:mm}. Nothing is changed unless you press a button, and every change can be undone here." : "";
    }

    [RelayCommand]
    private async Task CheckAgain()
    {
        // The finally block clears the flag even if RefreshAsync throws; the exception still
        // reaches the caller.
        IsChecking = true;
        try { await _svc.RefreshAsync(); }
        finally { IsChecking = false; }
    }

    /// <summary>The widget's "How to reinstall" button, re-raised up to MainWindow.</summary>
    public event Action? GuideRequested;
    internal void RequestGuide() => GuideRequested?.Invoke();

    /// <summary>Record why an action failed so the widget can show it.</summary>
    internal void Report(string id, string problem)
    {
        _problems[id] = problem;
        Build();
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so Build is queued on the dispatcher; with no
    /// current Application nothing is rebuilt.
    /// </summary>
    private void OnChanged() =>
        Application.Current?.Dispatcher.BeginInvoke(new Action(Build));

    /// <summary>
    /// Unsubscribing stops the service's event from keeping this view model alive and rebuilding
    /// it.
    /// </summary>
    public void Dispose() => _svc.Changed -= OnChanged;
}
