using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels;

/// One row in the MELVITRA Studio mixer.
public partial class AudioRow : ObservableObject
{
    /// <summary>
    /// Kind is fixed for the row's life, so Label only changes with SourceName.
    /// </summary>
    public AudioRow(string id, AudioKind kind)
    {
        Id = id;
        Kind = kind;
        // Empty rather than null, since Label reads SourceName.Length; an empty name makes a Mic
        // row read "Microphone".
        sourceName = "";
        state = "";
    }

    /// The stable channel id.
    public string Id { get; }
    public AudioKind Kind { get; }

    /// The row's title. A camera mic / video row names its source; the rest
    /// are fixed.
    public string Label => Kind switch
    {
        AudioKind.GamePc => "Game / PC",
        AudioKind.Mic => SourceName.Length > 0 ? "Camera mic · " + SourceName : "Microphone",
        AudioKind.Source => "Video · " + SourceName,
        AudioKind.Overlay => "Overlay sound",
        AudioKind.Discord => "Discord voice",
        _ => "Talkie voice",
    };

    public bool IsGamePc => Kind == AudioKind.GamePc;
    public bool IsMic => Kind == AudioKind.Mic;

    /// The editable volume as the fader's readout reads it.
    public string VolumeText => VolumeDb == 0 ? "0 dB" : $"{VolumeDb:+0;-0} dB";

    /// <summary>
    /// Label is computed from SourceName for Mic and Media rows, so it must be re-raised when the
    /// source changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label))] private string sourceName;
    [ObservableProperty] private double volumeDb;
    [ObservableProperty] private bool muted;
    [ObservableProperty] private bool gameOnly;
    [ObservableProperty] private double level;
    [ObservableProperty] private double inLevel;
    [ObservableProperty] private double reductionDb;
    [ObservableProperty] private bool hasEffects;
    [ObservableProperty] private string state;

    /// <summary>
    /// Two-way fader binding passes through here: VolumeText is computed, not generated, so without
    /// this notify the readout would stay stale when VolumeDb changes.
    /// </summary>
    partial void OnVolumeDbChanged(double value) => OnPropertyChanged(nameof(VolumeText));
}

/// One choice in the channel-add picker: a stable key, a human label, a
/// glyph, and whether it is ready.
public sealed record AddChoice(string Key, string Label, string Icon, bool Ready);

/// One option in a channel's input picker.
public sealed record PickChoice(string Key, string Label);
