// Stand-in for WPF-UI's accent-colour manager (the library is not served here): it writes the
// accent colour into the application's resources, where the stand-in controls read it.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Dark, Light }

public static class ApplicationAccentColorManager
{
    /// <summary>Sets the accent colour and its brush for the whole application.</summary>
    public static void Apply(Color systemAccent, ApplicationTheme theme = ApplicationTheme.Light,
        bool systemGlassColor = false, bool updateAccent = true)
    {
        var res = Application.Current?.Resources;
        if (res is null) return;
        res["SystemAccentColor"] = systemAccent;
        var brush = new SolidColorBrush(systemAccent);
        brush.Freeze();
        res["SystemAccentColorBrush"] = brush;
    }
}
