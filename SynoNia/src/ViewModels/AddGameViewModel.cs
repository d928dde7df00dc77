using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>The add-game form: the game's exe (typed or browsed for) and the name to show. It hands
/// the new entry to <see cref="Finished"/>, or null when cancelled; the caller adds it.</summary>
public partial class AddGameViewModel : ObservableObject
{
    private readonly AppServices _s;

    public AddGameViewModel(AppServices s) => _s = s;

    public Action<GameEntry?>? Finished { get; set; }

    [ObservableProperty] private string exePath = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string problem = "";

    /// <summary>Where pinning would put the game, for the form's note.</summary>
    public string PinNote => _s.Topology.CanPin
        ? "The game is pinned to " + _s.Topology.GameDieName + " whenever it runs."
        : "Pinning is unavailable on this CPU; the game is listed and its play time counted.";

    partial void OnExePathChanged(string value)
    {
        Problem = "";
        // The name follows the exe until one is typed.
        if (Name.Length == 0 && File.Exists(value)) Name = ExeResolver.ProcessNameOf(value);
    }

    [RelayCommand]
    private void Browse()
    {
        var pick = new Microsoft.Win32.OpenFileDialog { Filter = "Programs|*.exe" };
        if (pick.ShowDialog() == true) ExePath = pick.FileName;
    }

    [RelayCommand]
    private void Add()
    {
        var exe = ExePath.Trim().Trim('"');
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(exe))
        {
            Problem = "Choose the game's .exe file.";
            return;
        }
        var process = ExeResolver.ProcessNameOf(exe);
        Finished?.Invoke(new GameEntry
        {
            Name = Name.Trim().Length > 0 ? Name.Trim() : process,
            ProcessName = process,
            ExePath = exe,
        });
    }

    [RelayCommand]
    private void Cancel() => Finished?.Invoke(null);
}
