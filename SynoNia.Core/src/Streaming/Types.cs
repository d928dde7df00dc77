namespace SynoNia.Core.Streaming;

public sealed record CaptureSource(
    int OutputIndex, string DeviceName, int Width, int Height, bool Primary,
    long WindowHandle = 0, string WindowTitle = "",
    // Studio channel: named pipe paths for the video and audio feeds.
    string? StudioVideoPipe = null,
    string? StudioAudioPipe = null,
    int Fps = 0,
    IReadOnlyList<GpuEncodeTrack>? StudioTracks = null)
{
    /// <summary>
    /// An empty track list counts as not encoded, the same as null.
    /// </summary>
    public bool IsEncoded => StudioTracks is { Count: > 0 };
    public bool IsWindow => WindowHandle != 0;
    public bool IsStudio => StudioVideoPipe != null;
    /// <summary>
    /// Builds a new AudioInput on every read, fixed at 48000 Hz, two channels, f32le.
    /// </summary>
    public AudioInput? StudioAudio => StudioAudioPipe is not null
        ? new AudioInput(StudioAudioPipe, 48000, 2, "f32le") : null;
    /// <summary>
    /// Studio is checked before window, so a studio source that also carries a window handle still
    /// gets the studio label. Screens are shown one-based: OutputIndex 0 reads "Screen 1".
    /// </summary>
    public string Label => IsStudio
        ? $"Studio · {Width}×{Height}"
        : IsWindow
            ? $"Game window · {WindowTitle} · {Width}×{Height}"
            : $"Screen {OutputIndex + 1}{(Primary ? " · main" : "")} · {Width}×{Height}";

    public override string ToString() => Label;

    /// <summary>
    /// OutputIndex -1 marks a source that is not a screen output.
    /// </summary>
    public static CaptureSource FromStudio(
        int width, int height, string videoPipe, string audioPipe, int fps = 60)
        => new(-1, "studio", width, height, Primary: false,
            StudioVideoPipe: videoPipe, StudioAudioPipe: audioPipe, Fps: fps);
}

/// <summary>How a stream is sent: RTMP (FLV), SRT (MPEG-TS), WHIP (WebRTC) or into a local file.</summary>
public enum IngestProtocol { Rtmp, Srt, Whip, File }

public enum StreamCodec { H264, Hevc, Av1 }

/// <summary>How the video bitrate is held: constant, variable with a peak, or an average.</summary>
public enum RateControl { Cbr, Vbr, Abr }

/// <summary>Where a stream goes: the site's own channel page, Talkie (the voice room), Twitch, YouTube, or a server of your own.</summary>
public enum Destination
{
    Site,
    Talkie,
    Twitch,
    YouTube,
    Custom,
}

/// <summary>The video encoder: NVIDIA's, AMD's, or x264 on the CPU.</summary>
public enum StreamEncoder
{
    Nvenc,
    Amf,
    X264,
}

public sealed record IngestTarget(IngestProtocol Protocol, string Url, string Secret,
    TwitchEnhanced.Config? Enhanced = null);

public sealed record AudioInput(string PipePath, int SampleRate, int Channels,
    string Format = "f32le");
