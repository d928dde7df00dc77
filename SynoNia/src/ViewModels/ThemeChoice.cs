using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Appearance;

namespace SynoNia.ViewModels;

/// <summary>One look in Settings' picker, marked while it is the one in force.</summary>
public partial class ThemeChoice : ObservableObject
{
    public ThemeChoice(AppTheme theme) => Theme = theme;

    public AppTheme Theme { get; }
    public string Id => Theme.Id;
    public string Name => Theme.Name;
    /// <summary>The accent as "#RRGGBB", for the swatch.</summary>
    public string Accent => Theme.Accent;

    [ObservableProperty] private bool isSelected;
}
