using System.Windows;
using System.Windows.Media;
using SynoNia.Core.Appearance;
using Wpf.Ui.Appearance;

namespace SynoNia.Services;

/// <summary>
/// Applies an <see cref="AppTheme"/> to the app's brand resources, which every page's XAML binds to.
/// This only re-skins what is on screen.
/// </summary>
public static class ThemeService
{
    /// <summary>The current appearance — the one a new tile takes its colours from.</summary>
    public static AppTheme Current { get; private set; } = AppThemes.All[0];

    /// <summary>
    /// Raised once a theme has been applied, so a tile that was already built
    /// (and so holds its brushes) can take the new ones in.
    /// </summary>
    public static event Action? Changed;

    /// <summary>A CSS hex as a WPF color.</summary>
    public static Color ToColor(string hex)
    {
        var (r, g, b) = AppThemes.Rgb(hex);
        return Color.FromRgb(r, g, b);
    }

    /// <summary>The theme's accent as a brush.</summary>
    public static Brush AccentBrush => Brush(Current.Accent);

    public static void Apply(string id)
    {
        var t = AppThemes.ById(id);
        // Current changes even with no Application running; then no resources are touched and
        // Changed is not raised.
        Current = t;
        var res = Application.Current?.Resources;
        if (res is null) return;

        // Replacing an existing brush updates every binding that uses it (TemplateBinding included).
        res["MelvitraAccent"]      = Brush(t.Accent);
        res["MelvitraAccentHover"] = Brush(t.AccentHover);
        res["MelvitraAccent2"]     = Brush(t.Accent2);
        res["MelvitraAccentDeep"]  = Brush(t.AccentDeep);
        res["MelvitraAccentEdge"]  = Brush(t.AccentEdge);
        res["MelvitraAccentLight"] = Brush(t.AccentLight);
        res["MelvitraBg"]          = Brush(t.Bg);
        res["MelvitraPanel"]       = Brush(t.Panel);
        res["MelvitraRaised"]      = Brush(t.Raised);
        res["MelvitraPanelBorder"] = Brush(t.Border);

        // The window's atmosphere: a frozen radial gradient from the theme's glow through a dim
        // vignette to its deep bg.
        var a = new RadialGradientBrush { Center = new(0.5, 0.4), GradientOrigin = new(0.5, 0.4), RadiusX = 0.8, RadiusY = 0.8 };
        a.GradientStops.Add(new(ToColor(t.Glow), 0.0));
        a.GradientStops.Add(new(ToColor(AppThemes.Mix(t.Panel, t.Bg, 0.35)), 0.5));
        // The outer stop is the bg mixed toward black, darkening the edges.
        a.GradientStops.Add(new(ToColor(AppThemes.Mix(t.Bg, "#000000", 0.8)), 1.0));
        // Frozen, it cannot be changed after this and can be shared by every window that uses it.
        a.Freeze();
        res["MelvitraAtmosphere"] = a;

        // The standard controls skin from WPF-UI's own accent resources rather than the brand ones
        // above, so they are re-tinted here too.
        ApplicationAccentColorManager.Apply(ToColor(t.Accent), ApplicationTheme.Dark, false, false);

        // Raised last, once every resource is in place; a throwing handler does not escape Apply.
        try { Changed?.Invoke(); } catch { }
    }

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush(ToColor(hex));
        b.Freeze();   // Resource brushes are shared across panels — never mutated after this.
        return b;
    }
}
