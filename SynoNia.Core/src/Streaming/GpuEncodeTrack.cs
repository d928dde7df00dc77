using System.Text.Json.Serialization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// One video track the studio encodes on the graphics card and hands over ready encoded, each
/// through its own pipe. The studio host gives every track its pipe when it starts the output.
/// </summary>
public sealed record GpuEncodeTrack(StreamCodec Codec, int Width, int Height, int Fps, int Kbps,
    string Pipe = "")
{
    /// <summary>For the log, e.g. "HEVC 2560×1440 60 fps 9000 kb/s".</summary>
    [JsonIgnore]
    public string Describe => $"{CodecName} {Width}×{Height} {Fps} fps {Kbps} kb/s";

    private string CodecName => Codec switch
    {
        StreamCodec.Hevc => "HEVC",
        StreamCodec.Av1 => "AV1",
        _ => "H.264",
    };
}
