namespace SynoNia.Core.Streaming;

/// <summary>Everything one stream is sent with: the encoder and its cores, the capture and the output.</summary>
public sealed record StreamSettings
{
    public StreamEncoder Encoder { get; init; }
    /// <summary>The screen (DXGI output) captured when the source is a screen.</summary>
    public int OutputIndex { get; init; }
    /// <summary>The CPUs x264 may run on; 0 for the GPU encoders.</summary>
    public ulong CpuMask { get; init; }
    public string X264Preset { get; init; } = "veryfast";
    public bool CaptureCursor { get; init; } = true;
    public bool Audio { get; init; } = true;
    /// <summary>Leaves this app's own sound (the voice room) out of the captured system sound.</summary>
    public bool KeepAppSoundOut { get; init; }
    public int AudioKbps { get; init; } = 160;
    public StreamCodec Codec { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 60;
    public int VideoKbps { get; init; } = 6000;
    public RateControl RateControl { get; init; }

    /// <summary>For the log, e.g. "1920×1080 60 fps 6000 kb/s CBR H.264 NVENC".</summary>
    public string Describe =>
        $"{Width}×{Height} {Fps} fps {VideoKbps} kb/s {RateControl.ToString().ToUpperInvariant()} "
        + $"{PlatformRules.CodecName(Codec)} {Encoder switch { StreamEncoder.Nvenc => "NVENC", StreamEncoder.Amf => "AMF", _ => "x264 " + X264Preset }}";

    /// <summary>These settings with the size, rate and bitrate of a destination's output.</summary>
    public StreamSettings With(StreamOutput output) => this with
    {
        Width = output.Width,
        Height = output.Height,
        Fps = output.Fps,
        VideoKbps = output.VideoKbps,
        RateControl = output.RateControl,
    };
}
