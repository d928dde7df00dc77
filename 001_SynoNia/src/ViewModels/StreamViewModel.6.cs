using CommunityToolkit.Mvvm.ComponentModel;
using SynoNia.Core.Streaming;

namespace SynoNia.ViewModels;

/// <summary>
/// ViewModel for streaming to one or more destinations.
/// </summary>
public partial class StreamViewModel : ObservableObject, IDisposable
{
    // ---- Live status and stream health ----
    [ObservableProperty] string liveSummary;
    [ObservableProperty] bool showTwitchPlayer;
    [ObservableProperty] bool liveIsTest;
    [ObservableProperty] string healthLevel;
    [ObservableProperty] string healthHeadline;
    [ObservableProperty] string healthDetail;
    [ObservableProperty] string healthNumbers;
    [ObservableProperty] string lastReport;

    // ---- ffmpeg availability and download ----
    [ObservableProperty] string ffmpegText;
    [ObservableProperty] bool ffmpegMissing;
    [ObservableProperty] bool isDownloading;
    [ObservableProperty] double downloadProgress;

    [ObservableProperty] bool isPrivateCoStream;

    partial void OnFollowGameChanged(bool value)
    {
        if (value) Tick();
    }

    partial void OnTitleChanged(string value) => SaveProfile();

    partial void OnSelectedDestinationChanged(DestinationChoice? value)
    {
        // A destination with a channel is a co-stream; with none or no choice, both flags are
        // false.
        IsCoStream = value?.Channel is not null;
        IsPrivateCoStream = value?.Channel?.IsPrivate ?? false;
    }

    partial void OnSelectedScreenChanged(CaptureChoice? value)
    {
        IsGameCapture = value?.IsGame ?? false;
        OnPropertyChanged(nameof(ShowGameCaptureNote));
        SaveProfile();
    }

    partial void OnEditForChanged(Destination value)
    {
        LoadOutput();
        OnPropertyChanged(nameof(OutputEditable));
        OnPropertyChanged(nameof(EnhancedDecides));
    }

    partial void OnSelectedSizeChanged(SizeChoice? value)
    {
        // While loading, or with no choice, nothing is copied or saved. A preset size such as
        // 1920x1080 fills the custom fields with "1920" and "1080" before saving.
        if (_loading || value is null) return;
        if (value.Size is { } size)
        {
            CustomWidth = size.Width.ToString();
            CustomHeight = size.Height.ToString();
        }
        SaveOutput();
    }

    partial void OnCustomWidthChanged(string value)
    {
        // The custom fields only count when the custom size is selected; a preset fills them, and
        // that preset's own save already covers it.
        if (!_loading && IsCustomSize) SaveOutput();
    }

    partial void OnCustomHeightChanged(string value)
    {
        if (!_loading && IsCustomSize) SaveOutput();
    }

    partial void OnSelectedFpsChanged(int value) => SaveOutput();

    partial void OnSelectedBitrateChanged(BitrateChoice? value)
    {
        if (_loading || value is null) return;
        // A preset bitrate mirrors its value into the custom field; a custom choice keeps whatever
        // was typed.
        if (!value.IsCustom) CustomKbps = value.Kbps.ToString();
        SaveOutput();
    }

    partial void OnCustomKbpsChanged(string value)
    {
        if (!_loading && IsCustomBitrate) SaveOutput();
    }

    partial void OnIsVbrChanged(bool value)
    {
        OnPropertyChanged(nameof(IsCbr));
        SaveOutput();
    }

    partial void OnSelectedCanvasChanged(SizeChoice? value)
    {
        // Only a choice carrying a size updates the canvas fields, and this handler never saves.
        if (_loading || value?.Size is not { } size) return;
        CanvasWidth = size.Width.ToString();
        CanvasHeight = size.Height.ToString();
    }

    partial void OnSelectedEncoderChanged(EncoderOption? value)
    {
        // Computed before the loading check so CPU mode stays in step when a profile is loaded.
        IsCpuMode = value is not null && value.Value == StreamEncoder.Cpu;
        if (!_loading && value is not null)
        {
            // Marks the encoder as picked by the user, which loading never does.
            _svc.Profile.EncoderChosen = true;
            SaveProfile();
            UpdateAdvice();
        }
    }

    partial void OnSelectedPresetChanged(string value) => SaveProfile();

    partial void OnAudioChanged(bool value) => SaveProfile();

    partial void OnCursorChanged(bool value) => SaveProfile();

    partial void OnKeepVoiceOutChanged(bool value) => SaveProfile();

    // Talkie mode and the Talkie destination are one choice seen from two controls.
    partial void OnTalkieModeChanged(bool value)
    {
        // Setting GoLiveTo re-enters here through OnGoLiveToChanged, which sets TalkieMode back to
        // true; returning stops the second check from undoing the switch.
        if (value && GoLiveTo != Destination.Talkie)
        {
            GoLiveTo = Destination.Talkie;
            return;
        }
        if (!value && GoLiveTo == Destination.Talkie)
            GoLiveTo = Destination.YouTube;
    }

    /// <summary>
    /// Keeps TalkieMode equal to "destination is Talkie"; the guard avoids a redundant set that
    /// would loop with OnTalkieModeChanged.
    /// </summary>
    partial void OnGoLiveToChanged(Destination value)
    {
        if (TalkieMode != (value == Destination.Talkie))
            TalkieMode = value == Destination.Talkie;
        // The mode sync above still runs while loading, but the profile is neither written nor
        // saved until loading ends.
        if (_loading) return;
        if (IsGoLivePanel) EditFor = value;
        _svc.Profile.Destination = value;
        _svc.SettingsSaved(this);
    }

    partial void OnAudienceIndexChanged(int value) => SaveProfile();

    void sl(object? sender, EventArgs e) => Tick();
}
