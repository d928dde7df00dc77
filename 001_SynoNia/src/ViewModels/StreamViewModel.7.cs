using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SynoNia.ViewModels;

/// <summary>
/// Stream editing: capture-picking, encoder/bitrate and resolution choices.
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    /// <summary>A labelled wire value offered in a selector.</summary>
    public sealed record Choice(string Label, int Value);

    /// <summary>A labelled quality preset: size and frame rate.</summary>
    public sealed record TopQuality(string Label, int Width, int Height, int Fps);
}
