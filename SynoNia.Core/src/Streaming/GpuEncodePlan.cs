namespace SynoNia.Core.Streaming;

/// <summary>Which tracks the studio encodes on the graphics card for a stream.</summary>
public static class GpuEncodePlan
{
    /// <summary>
    /// One track per Enhanced Broadcasting rung, or one track at the stream's own size; null when
    /// the studio cannot encode it (not NVENC, or a WebRTC room, which takes no B-frames).
    /// </summary>
    public static IReadOnlyList<GpuEncodeTrack>? For(StreamSettings settings, IngestTarget target, int width, int height, int fps)
    {
        if (settings.Encoder != StreamEncoder.Nvenc || target.Protocol == IngestProtocol.Whip) return null;
        if (target.Enhanced is { Video.Count: > 0 } config)
            return config.Video.Select(v => new GpuEncodeTrack(TwitchEnhanced.ToStreamCodec(v.Codec), v.Width, v.Height,
                (int)Math.Round(v.Fps), v.Kbps)).ToList();
        return [new GpuEncodeTrack(settings.Codec, width, height, fps, settings.VideoKbps)];
    }
}
