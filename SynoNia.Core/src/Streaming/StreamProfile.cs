using System.Text.Json.Serialization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The stream settings kept between sessions (the "stream" document). Keys and tokens are kept
/// only in their protected form (the ...Enc fields).
/// </summary>
public sealed class StreamProfile
{
    /// <summary>The site's address; a "file:" address streams into that file instead.</summary>
    public string Server { get; set; } = "https://stage.castroom.example";
    public string Username { get; set; } = "";
    /// <summary>The site's stream key, protected.</summary>
    public string KeyEnc { get; set; } = "";
    [JsonIgnore]
    public bool SignedIn => Username.Length > 0 && KeyEnc.Length > 0;
    public string ChannelUrl { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Audio { get; set; } = true;
    public bool Cursor { get; set; } = true;
    public bool KeepVoiceOut { get; set; }
    public bool Private { get; set; }
    public string X264Preset { get; set; } = "veryfast";
    public bool CaptureGame { get; set; }
    public string ScreenDevice { get; set; } = "";
    public StreamEncoder Encoder { get; set; }
    /// <summary>True once the encoder was picked by hand; until then the best one found is used.</summary>
    public bool EncoderChosen { get; set; }
    public ulong CpuMask { get; set; }
    public Destination Destination { get; set; }
    /// <summary>What the last Go live from the Talkie menu captured ("game", "studio", a screen, "window:…").</summary>
    public string TalkieCapture { get; set; } = "";
    /// <summary>The studio encodes on the graphics card and hands over ready-encoded tracks.</summary>
    public bool GpuEncode { get; set; }
    public string FfmpegPath { get; set; } = "";

    public string YouTubeKeyEnc { get; set; } = "";
    public string YouTubeUrl { get; set; } = "";
    public string CustomUrl { get; set; } = "";
    public string CustomName { get; set; } = "";
    public string CustomKeyEnc { get; set; } = "";

    /// <summary>The Twitch tokens as JSON, protected.</summary>
    public string TwitchEnc { get; set; } = "";
    public string TwitchUserId { get; set; } = "";
    public string TwitchLogin { get; set; } = "";
    public string TwitchName { get; set; } = "";
    public bool TwitchEnhanced { get; set; }
    public int TwitchEnhancedWidth { get; set; } = 2560;
    public int TwitchEnhancedHeight { get; set; } = 1440;
    public int TwitchEnhancedFps { get; set; } = 60;
    /// <summary>0 is no cap.</summary>
    public int TwitchEnhancedMaxKbps { get; set; } = 12000;
    /// <summary>0 is as many as Twitch offers.</summary>
    public int TwitchEnhancedMaxTracks { get; set; } = 3;
    public bool TwitchTestStream { get; set; }

    public StreamOutput SiteOutput { get; set; } = new();
    public StreamOutput TalkieOutput { get; set; } = new();
    public StreamOutput TwitchOutput { get; set; } = new();
    public StreamOutput YouTubeOutput { get; set; } = new() { VideoKbps = 9000 };
    public StreamOutput CustomOutput { get; set; } = new();

    /// <summary>The output a destination is sent with; edits to it are the profile's.</summary>
    public StreamOutput OutputFor(Destination destination) => destination switch
    {
        Destination.Talkie => TalkieOutput,
        Destination.Twitch => TwitchOutput,
        Destination.YouTube => YouTubeOutput,
        Destination.Custom => CustomOutput,
        _ => SiteOutput,
    };
}

/// <summary>The size, frame rate and bitrate of one destination.</summary>
public sealed class StreamOutput
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 60;
    public int VideoKbps { get; set; } = 6000;
    public RateControl RateControl { get; set; }

    /// <summary>A copy held to what the encoders take: an even size in range, 30 or 60 fps, a bitrate in range.</summary>
    public StreamOutput Normalized()
    {
        var (w, h) = StreamSizes.Clean(Width, Height);
        return new() { Width = w, Height = h, Fps = StreamRates.CleanFps(Fps), VideoKbps = StreamRates.Clean(VideoKbps), RateControl = RateControl };
    }
}
