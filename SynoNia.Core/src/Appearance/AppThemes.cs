using System.Globalization;

namespace SynoNia.Core.Appearance;

/// <summary>One look of the app: its name and the colours of its brand resources, as CSS hex.</summary>
public sealed record AppTheme(string Id, string Name, string Accent, string AccentHover, string Accent2,
    string AccentDeep, string AccentEdge, string AccentLight, string Bg, string Panel, string Raised,
    string Border, string Glow);

/// <summary>The looks the app offers; the first, purple, is the default.</summary>
public static class AppThemes
{
    public static IReadOnlyList<AppTheme> All { get; } =
    [
        Make("purple", "Purple", "#8B5CF6", "#EC4899", "#0E0B16"),
        Make("blue", "Blue", "#3B82F6", "#06B6D4", "#0A0F1A"),
        Make("green", "Green", "#22C55E", "#84CC16", "#09130D"),
        Make("orange", "Orange", "#F97316", "#FACC15", "#150E09"),
        Make("red", "Red", "#EF4444", "#F97316", "#160A0B"),
    ];

    /// <summary>The theme with this id; the default for an unknown or missing one.</summary>
    public static AppTheme ById(string? id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    /// <summary>"#RRGGBB" (the '#' may be left out) as its three channels.</summary>
    public static (byte R, byte G, byte B) Rgb(string hex)
    {
        var h = hex.Trim().TrimStart('#');
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new FormatException("not a #RRGGBB colour: " + hex);
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>The colour the share <paramref name="amount"/> of the way from <paramref name="a"/> to
    /// <paramref name="b"/>: 0 gives a, 1 gives b.</summary>
    public static string Mix(string a, string b, double amount)
    {
        var t = Math.Clamp(amount, 0, 1);
        var (r1, g1, b1) = Rgb(a);
        var (r2, g2, b2) = Rgb(b);
        static int Step(byte x, byte y, double t) => (int)Math.Round(x + (y - x) * t);
        return $"#{Step(r1, r2, t):X2}{Step(g1, g2, t):X2}{Step(b1, b2, t):X2}";
    }

    /// <summary>A theme from its accent, second accent and background; the other colours are mixed from them.</summary>
    private static AppTheme Make(string id, string name, string accent, string accent2, string bg) => new(
        id, name, accent,
        AccentHover: Mix(accent, "#FFFFFF", 0.15),
        Accent2: accent2,
        AccentDeep: Mix(accent, "#000000", 0.45),
        AccentEdge: Mix(accent, "#000000", 0.2),
        AccentLight: Mix(accent, "#FFFFFF", 0.45),
        Bg: bg,
        Panel: Mix(bg, accent, 0.06),
        Raised: Mix(bg, accent, 0.12),
        Border: Mix(bg, accent, 0.28),
        Glow: Mix(bg, accent, 0.3));
}
