using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>One card in the games library: the picture, the name, whether it runs and is pinned,
/// the play time, and the pinning switch. Clicking it opens the game's page.</summary>
public partial class GameTileViewModel : ObservableObject
{
    private readonly AppServices _s;
    private readonly GamesViewModel _owner;

    public GameEntry Entry { get; }
    public string Name => Entry.Name.Length > 0 ? Entry.Name : Entry.ProcessName;
    public string Launcher => Entry.Launcher;
    public string Category => Entry.Category;

    [ObservableProperty] private ImageSource? art;
    [ObservableProperty] private bool enabled;
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string statusText = "";

    /// <summary>"33 h played" (with when it was last played), or "" before anything was counted.</summary>
    public string PlaytimeText => Entry.TotalMinutes <= 0 ? ""
        : $"{SteamPlaytime.Hours(Entry.TotalMinutes)} played"
          + (Entry.LastPlayedAt is { } last ? $" · {Ago(last)}" : "");

    public GameTileViewModel(AppServices s, GameEntry entry, GamesViewModel owner)
    {
        _s = s;
        _owner = owner;
        Entry = entry;
        // The field is set so the change handler does not write the value straight back.
        enabled = entry.Enabled;
        Art = ArtLoader.Load(entry);
    }

    /// <summary>Reads again whether the game runs and where it is pinned.</summary>
    public void RefreshStatus()
    {
        var found = _s.Proc.FindByName(Entry.ProcessName);
        IsRunning = found.Count > 0;
        var t = _s.Topology;
        StatusText = !IsRunning ? (Entry.Enabled ? "Not running" : "Not running · pinning off")
            : !Entry.Enabled || !t.CanPin ? "Running"
            : found.Any(p => _s.Engine.IsDenied(p.Pid)) ? "Running · could not be pinned"
            : found.All(p => p.Mask == t.VCacheMask) ? "Running · pinned to " + t.GameDieName
            : "Running";
    }

    /// <summary>How long ago, in words: "just now", "5 min ago", "3 h ago", "yesterday", "4 days ago",
    /// else the date.</summary>
    public static string Ago(DateTimeOffset when)
    {
        var gap = DateTimeOffset.Now - when;
        return gap < TimeSpan.FromMinutes(1) ? "just now"
            : gap < TimeSpan.FromHours(1) ? $"{(int)gap.TotalMinutes} min ago"
            : gap < TimeSpan.FromDays(1) ? $"{(int)gap.TotalHours} h ago"
            : gap < TimeSpan.FromDays(2) ? "yesterday"
            : gap < TimeSpan.FromDays(30) ? $"{(int)gap.TotalDays} days ago"
            : "on " + when.ToLocalTime().ToString("d MMM yyyy");
    }

    partial void OnEnabledChanged(bool value)
    {
        if (value != Entry.Enabled) _s.SetEnabled(Entry, value);
        RefreshStatus();
    }

    [RelayCommand]
    private void Open() => _owner.RequestOpen(Entry);

    [RelayCommand]
    private async Task Remove()
    {
        if (await AppDialog.AskAsync("Remove " + Name + "?",
                "It leaves the list and goes back to every core if it is running. The game itself is not touched.",
                "Remove", "Keep"))
            _s.RemoveGame(Entry);
    }

    /// <summary>Uses a picture the user picks instead of the one found.</summary>
    [RelayCommand]
    private void ChooseArt()
    {
        var pick = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.webp" };
        if (pick.ShowDialog() == true) _s.SetOwnArt(Entry, pick.FileName);
    }

    /// <summary>Looks the picture up again, dropping one the user picked.</summary>
    [RelayCommand]
    private void FindArtAgain() => _ = _s.FetchArtAsync(Entry, again: true);
}
