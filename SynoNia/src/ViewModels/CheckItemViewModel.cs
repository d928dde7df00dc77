/*
 * Wraps one check result for the Checkup page. It turns the result's state into a label and a
 * brush from the application's resources, and exposes commands that forward to the checkup
 * service. Any error string the service returns is passed to the owning checkup view model
 * together with the check's id. Changes to the ignored flag are stored through the service. A
 * second class groups these items under an uppercased name.
 */
using System.Diagnostics;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Checkup;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>One check in the list: what it found, what it can do about it, and the Why behind it.</summary>
public partial class CheckItemViewModel : ObservableObject
{
    private readonly CheckupService _svc;
    private readonly CheckupViewModel _owner;

    public CheckResult Item { get; }
    public string Title => Item.Title;
    /// <summary>
    /// When the underlying result is ignored, a marker is appended to what the check found.
    /// </summary>
    public string Finding => Item.Finding + (Item.Ignored ? "  (ignored)" : "");
    public string Why => Item.Why;
    public bool HasSource => Item.SourceUrl is not null;

    [ObservableProperty] private bool ignored;
    [ObservableProperty] private bool showWhy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailsLabel))] private bool showDetails;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string error = "";

    // An ignored check cannot act, so it can no longer claim to.
    public bool HasAction => Item.Action != CheckAction.None && !Item.Ignored;
    public string ActionLabel => Item.ActionLabel + (Item.NeedsAdmin ? " (admin)" : "");
    public string ActionNote => Item.NeedsReboot ? "Takes effect after a restart." : "";
    public bool CanUndo => Item.CanUndo;
    public bool IsPrimaryAction => Item.Action == CheckAction.Fix;

    public IReadOnlyList<string> Details => Item.Details;
    public bool HasDetails => Item.Details.Count > 0;
    /// <summary>
    /// Ignored wins over the state. Info, and any state not listed, falls to the muted brush. For
    /// example, a Tip that is not ignored resolves the "MelvitraWarn" resource.
    /// </summary>
    public System.Windows.Media.Brush StateBrush => ArtLoader.Brush(Item.Ignored ? "MelvitraMuted" : Item.State switch
    {
        CheckState.Ok => "MelvitraAccent",
        CheckState.Tip => "MelvitraWarn",
        CheckState.Attention => "MelvitraDanger",
        _ => "MelvitraMuted",
    });

    public string StateText => Item.Ignored ? "ignored" : Item.State switch
    {
        CheckState.Ok => "fine",
        CheckState.Info => "for your information",
        CheckState.Tip => "tip",
        CheckState.Attention => "look at this",
        _ => "unknown",
    };

    public bool CanClear => Item.CanClear && !Item.Ignored;
    public bool CanUnclear => Item.CanUnclear;
    public bool HasTool => Item.ToolLink is not null;
    public bool HasGuide => Item.HasGuide;

    /// <summary>
    /// With three details and the list closed, this reads "Show the list (3)". The
    /// NotifyPropertyChangedFor attribute on showDetails makes the label refresh when the list is
    /// toggled.
    /// </summary>
    public string DetailsLabel => ShowDetails ? "Hide the list" : $"Show the list ({Item.Details.Count})";

    public CheckItemViewModel(CheckupService svc, CheckupViewModel owner, CheckResult item)
    {
        _svc = svc;
        _owner = owner;
        Item = item;
        // The backing field is set directly, so the starting value does not run OnIgnoredChanged
        // and write itself back to the service.
        ignored = item.Ignored;
    }

    [RelayCommand] private void ToggleWhy() => ShowWhy = !ShowWhy;
    [RelayCommand] private void OpenGuide() => _owner.RequestGuide();
    [RelayCommand] private void ToggleDetails() => ShowDetails = !ShowDetails;

    /// <summary>
    /// Clear and Unclear call the same service method and differ only in the flag.
    /// </summary>
    [RelayCommand] private void Clear() => _svc.ClearCrashes(clear: true);
    [RelayCommand] private void Unclear() => _svc.ClearCrashes(clear: false);

    [RelayCommand]
    private void OpenTool()
    {
        // A non-null result from the service means the tool could not be opened.
        var err = _svc.OpenTool(Item.ToolLink);
        if (err is not null) _owner.Report(Item.Id, err);
    }

    [RelayCommand]
    private void OpenSource()
    {
        // Only ever an https link, and only to open it in the browser for the reader.
        var url = Item.SourceUrl;
        if (url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private async Task RunAction()
    {
        // Error is cleared before the call, and Busy is set only around the awaited call.
        Busy = true;
        Error = "";
        var err = await _svc.RunActionAsync(Item);
        Busy = false;
        if (err is not null) _owner.Report(Item.Id, err);
    }

    [RelayCommand]
    private async Task Undo()
    {
        Busy = true;
        Error = "";
        var err = await _svc.UndoAsync(Item.Id);
        Busy = false;
        if (err is not null) _owner.Report(Item.Id, err);
    }

    /// <summary>
    /// The generated Ignored setter calls this when the value changes, which stores the new flag
    /// under the check's id.
    /// </summary>
    partial void OnIgnoredChanged(bool value)
    {
        _svc.SetIgnored(Item.Id, value);
    }
}

/// <summary>A department's worth of checks, bundled for the Checkup page.</summary>
public sealed class CheckGroupViewModel
{
    public CheckGroupViewModel(string name, IEnumerable<CheckItemViewModel> items)
    {
        // The items are copied into a list once, so later changes to the source sequence do not
        // show up in the group.
        Name = name.ToUpperInvariant();
        Items = items.ToList();
    }

    public string Name { get; }
    public IReadOnlyList<CheckItemViewModel> Items { get; }
}
