namespace SynoNia.Core.Talkie;

/// <summary>One thing the page's go-live form can capture: its id, its label, and its group ("game", "screen", "window", "studio").</summary>
public sealed record CaptureOption(string Id, string Label, string Group);
