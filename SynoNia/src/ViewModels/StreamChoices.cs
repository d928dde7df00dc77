using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Streaming;

namespace SynoNia.ViewModels;

/// <summary>A frame size offered on the Stream page; the custom entry has no size and is typed in.</summary>
public sealed record SizeChoice(string Label, SizeChoice.Frame? Size)
{
    public bool IsCustom => Size is null;

    public sealed record Frame(int Width, int Height)
    {
        public bool Is(int width, int height) => Width == width && Height == height;
    }

    public override string ToString() => Label;
}

/// <summary>A video bitrate offered on the Stream page; the custom entry is typed in.</summary>
public sealed record BitrateChoice(string Label, int Kbps, bool IsCustom = false)
{
    public override string ToString() => Label;
}

/// <summary>What to capture: a screen, or (no screen) the running game's own window.</summary>
public sealed partial class CaptureChoice(CaptureSource? screen) : ObservableObject
{
    public CaptureSource? Screen { get; } = screen;
    public bool IsGame => Screen is null;

    /// <summary>Rewritten every second for the game choice, with the game that is running.</summary>
    [ObservableProperty] private string label = screen?.Label ?? "";

    public override string ToString() => Label;
}

public sealed record EncoderOption(StreamEncoder Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Your own channel (no channel), or somebody live on the site to co-stream with.</summary>
public sealed record DestinationChoice(LiveChannel? Channel)
{
    public string Label => Channel is not { } c
        ? "Your own channel"
        : $"Co-stream with {(c.Owner.Length > 0 ? c.Owner : c.Slug)}" + (c.IsPrivate ? " · private room" : "") + (c.IsFull ? " · full" : "");

    public override string ToString() => Label;
}

/// <summary>One logical CPU the encoder may use; switching it calls back so the page can save.</summary>
public sealed partial class CoreToggle(int cpu, bool onGameDie, Action changed) : ObservableObject
{
    public int Cpu { get; } = cpu;
    /// <summary>On the die the games are pinned to.</summary>
    public bool OnGameDie { get; } = onGameDie;

    [ObservableProperty] private bool isOn;

    partial void OnIsOnChanged(bool value) => changed();
}
