using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games.Scanning;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>
/// The scan page: looks through the launchers and game folders, lists what is not added yet (new
/// finds ticked, close calls with their exes to choose from) and adds what is ticked.
/// </summary>
public partial class ScanViewModel : ObservableObject
{
    private readonly AppServices _s;

    public ScanViewModel(AppServices s)
    {
        _s = s;
        _ = RunAsync();
    }

    public Action? Finished { get; set; }

    public ObservableCollection<ScanRowViewModel> Rows { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))] private bool isBusy = true;
    [ObservableProperty] private string statusText = "Looking through your launchers and game folders…";
    [ObservableProperty] private string errorsText = "";

    private async Task RunAsync()
    {
        try
        {
            var res = await Task.Run(_s.RunScan);
            foreach (var g in res.New) Rows.Add(new ScanRowViewModel(g, needsChoice: false));
            foreach (var g in res.NeedsChoice) Rows.Add(new ScanRowViewModel(g, needsChoice: true));
            StatusText = $"{res.New.Count} new, {res.NeedsChoice.Count} to choose the exe for, "
                         + $"{res.AlreadyAdded.Count} already in the list.";
            ErrorsText = res.SourceErrors.Count == 0 ? "" : "Not read: " + string.Join(" · ", res.SourceErrors);
        }
        catch (Exception ex)
        {
            StatusText = "The scan failed: " + ex.Message;
            _s.Log.Log("scan failed: " + ex.Message);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Adds every ticked game with the exe chosen for it, then closes.</summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        foreach (var row in Rows.Where(r => r.IsChecked))
        {
            var entry = _s.AddGame(AppServices.ToEntry(row.Found, row.SelectedExe));
            _ = _s.FetchArtAsync(entry);
        }
        // Choices made here no longer wait.
        _s.PendingChoices = Rows.Where(r => r.NeedsChoice && !r.IsChecked).Select(r => r.Found).ToList();
        Finished?.Invoke();
    }

    private bool CanAdd() => !IsBusy;

    [RelayCommand]
    private void Close() => Finished?.Invoke();
}

/// <summary>One find on the scan page: ticked to be added, with the exe to pin.</summary>
public partial class ScanRowViewModel : ObservableObject
{
    public ScanRowViewModel(DiscoveredGame found, bool needsChoice)
    {
        Found = found;
        NeedsChoice = needsChoice;
        isChecked = !needsChoice;
        selectedExe = found.ExePath;
    }

    public DiscoveredGame Found { get; }
    public bool NeedsChoice { get; }
    public string Name => Found.Name;
    public string Source => Found.Source;
    public IReadOnlyList<string> Candidates => Found.Candidates;

    [ObservableProperty] private bool isChecked;
    [ObservableProperty] private string? selectedExe;
}
