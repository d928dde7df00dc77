namespace SynoNia.Core.Discord;

/// <summary>A look for Discord's web app; Name is what Settings shows.</summary>
public sealed record DiscordSkin(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// The looks Settings offers for Discord's web app. Each sets Discord's own colour variables,
/// the older names and the newer ones, so the page keeps its layout and only changes colour.
/// </summary>
public static class DiscordSkins
{
    /// <summary>The first is Discord's own look, with no CSS.</summary>
    public static IReadOnlyList<DiscordSkin> All { get; } =
    [
        new("", "Discord's own look"),
        new("midnight", "Midnight (black)"),
        new("slate", "Slate (blue grey)"),
        new("ember", "Ember (warm red)"),
        new("forest", "Forest (green)"),
    ];

    private sealed record Palette(string Chat, string Side, string Rail, string Floating, string Text, string Accent);

    private static readonly Dictionary<string, Palette> Palettes = new()
    {
        ["midnight"] = new("#000000", "#0a0a0c", "#000000", "#111114", "#e6e6ea", "#5865f2"),
        ["slate"] = new("#1e2530", "#181e27", "#12171e", "#252d3a", "#dde4ee", "#4f8ef7"),
        ["ember"] = new("#1f1816", "#191311", "#120d0c", "#2a201d", "#f0e2dc", "#e0533d"),
        ["forest"] = new("#18201b", "#131a16", "#0d1310", "#202a23", "#dfeee4", "#3fae6a"),
    };

    /// <summary>The skin's CSS, or "" for Discord's own look and for an id that is not listed.</summary>
    public static string Css(string id) => Palettes.TryGetValue(id, out var p)
        ? $$"""
          :root, .theme-dark, .theme-light, .theme-darker, .theme-midnight {
            --background-primary: {{p.Chat}} !important;
            --background-base-lower: {{p.Chat}} !important;
            --chat-background-default: {{p.Chat}} !important;
            --background-secondary: {{p.Side}} !important;
            --background-secondary-alt: {{p.Side}} !important;
            --background-base-low: {{p.Side}} !important;
            --background-tertiary: {{p.Rail}} !important;
            --background-base-lowest: {{p.Rail}} !important;
            --background-floating: {{p.Floating}} !important;
            --background-surface-high: {{p.Floating}} !important;
            --channeltextarea-background: {{p.Floating}} !important;
            --modal-background: {{p.Floating}} !important;
            --text-normal: {{p.Text}} !important;
            --text-default: {{p.Text}} !important;
            --header-primary: {{p.Text}} !important;
            --brand-experiment: {{p.Accent}} !important;
            --brand-500: {{p.Accent}} !important;
          }
          """
        : "";
}
