using System.Globalization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The FFmpeg command line of a stream: the input its source gives (a screen through ddagrab, a
/// game window through gfxcapture, the studio's pipes), the encoder and rate its settings give,
/// the sound, and the output its target's protocol gives. Progress goes to standard output.
/// </summary>
public static class FfmpegCommand
{
    /// <summary>x264's presets offered on the page, fastest first.</summary>
    public static IReadOnlyList<string> X264Presets { get; } = ["ultrafast", "superfast", "veryfast", "faster", "fast", "medium"];

    /// <summary>What the stream sends in all, video and sound, in kb/s: every rung for Enhanced Broadcasting.</summary>
    public static int TotalKbps(StreamSettings settings, IngestTarget target) => target.Enhanced is { Video.Count: > 0 } config
        ? config.Video.Sum(v => v.Kbps) + (config.Audio.FirstOrDefault()?.Kbps ?? settings.AudioKbps)
        : settings.VideoKbps + (settings.Audio ? settings.AudioKbps : 0);

    /// <summary>
    /// The arguments, the output target last. <paramref name="audio"/> is the sound to send (the
    /// studio's, or the system sound's pipe), null for none.
    /// </summary>
    public static List<string> Build(StreamSettings settings, CaptureSource source, IngestTarget target,
        AudioInput? audio, string logLevel = "warning")
    {
        var fps = source.IsStudio && source.Fps > 0 ? source.Fps : StreamRates.CleanFps(settings.Fps);
        var enhanced = target.Enhanced is { Video.Count: > 0 } ? target.Enhanced : null;
        var gpu = settings.Encoder != StreamEncoder.X264;
        // The studio already draws at the size to send (its canvas's shape); a screen is scaled to the output.
        var sameSize = source.IsStudio || source.Width == settings.Width && source.Height == settings.Height;
        // ddagrab and gfxcapture hand over frames on the graphics card, which a GPU encoder takes
        // as they are; scaling, x264 and the Enhanced split need them in memory.
        var download = !gpu || !sameSize || enhanced is not null;
        var cursor = settings.CaptureCursor ? "1" : "0";

        var videoIn = new List<string>();
        if (source.IsEncoded)
            foreach (var track in source.StudioTracks!)
                videoIn.AddRange(["-f", track.Codec switch { StreamCodec.Hevc => "hevc", StreamCodec.Av1 => "obu", _ => "h264" },
                    "-framerate", Num(track.Fps), "-i", track.Pipe]);
        else if (source.IsStudio)
            videoIn.AddRange(["-f", "rawvideo", "-pix_fmt", "bgra", "-video_size", $"{source.Width}x{source.Height}",
                "-framerate", Num(fps), "-i", source.StudioVideoPipe!]);
        else
            videoIn.AddRange(["-f", "lavfi", "-i", (source.IsWindow
                ? $"gfxcapture=hwnd={source.WindowHandle}:max_framerate={fps}:capture_cursor={cursor}"
                : $"ddagrab=output_idx={settings.OutputIndex}:framerate={fps}:draw_mouse={cursor}")
                + (download ? ",hwdownload,format=bgra" : "")]);

        var audioIn = audio is null
            ? (enhanced is null ? [] : new List<string> { "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo" })
            : ["-thread_queue_size", "1024", "-f", audio.Format, "-ar", Num(audio.SampleRate), "-ac", Num(audio.Channels), "-i", audio.PipePath];
        var url = PublishUrl(target);

        if (enhanced is not null && !source.IsEncoded)
        {
            var list = TwitchEnhancedFfmpeg.Build(enhanced, videoIn, source.Width, source.Height, fps, audioIn, url, logLevel).ToList();
            list.InsertRange(3, ["-nostats", "-progress", "pipe:1"]);
            return list;
        }

        var args = new List<string> { "-hide_banner", "-loglevel", logLevel, "-nostats", "-progress", "pipe:1" };
        args.AddRange(videoIn);
        args.AddRange(audioIn);
        if (source.IsEncoded)
        {
            for (var i = 0; i < source.StudioTracks!.Count; i++) args.AddRange(["-map", $"{i}:v"]);
            args.AddRange(["-c:v", "copy"]);
        }
        else
        {
            var x264 = settings.Encoder == StreamEncoder.X264;
            var codec = x264 ? StreamCodec.H264 : settings.Codec;
            if (source.IsStudio || download)
                args.AddRange(["-vf", (sameSize ? "" : $"scale={settings.Width}:{settings.Height}:flags=bicubic,")
                    + (x264 ? "format=yuv420p" : "format=nv12")]);
            args.AddRange(["-map", "0:v"]);
            args.AddRange(Encoder(settings, codec, fps, target.Protocol == IngestProtocol.Whip));
        }
        if (audioIn.Count > 0)
            args.AddRange(["-map", $"{videoIn.Count(a => a == "-i")}:a",
                "-c:a", target.Protocol == IngestProtocol.Whip ? "libopus" : "aac",
                "-b:a", $"{settings.AudioKbps}k", "-ar", "48000", "-ac", "2"]);

        switch (target.Protocol)
        {
            case IngestProtocol.Whip:
                if (target.Secret.Length > 0) args.AddRange(["-authorization", target.Secret]);
                args.AddRange(["-f", "whip", url]);
                break;
            case IngestProtocol.Srt:
                args.AddRange(["-f", "mpegts", url]);
                break;
            case IngestProtocol.File:
                args.AddRange(["-y", "-f", "flv", url]);
                break;
            default:
                if (enhanced is not null)
                    args.AddRange(["-rtmp_enhanced_codecs", string.Join(",", source.StudioTracks!.Select(t => t.Codec switch
                    {
                        StreamCodec.Hevc => "hvc1",
                        StreamCodec.Av1 => "av01",
                        _ => "avc1",
                    }).Distinct())]);
                args.AddRange(["-f", "flv", url]);
                break;
        }
        return args;
    }

    /// <summary>
    /// Where the stream goes: an Enhanced or file address as it is; otherwise the key fills the
    /// address's "{stream_key}", or is added as its last part (RTMP) or as the stream id (SRT).
    /// </summary>
    public static string PublishUrl(IngestTarget target)
    {
        if (target.Enhanced is not null || target.Protocol is IngestProtocol.File or IngestProtocol.Whip || target.Secret.Length == 0)
            return target.Url;
        if (target.Url.Contains("{stream_key}")) return target.Url.Replace("{stream_key}", target.Secret);
        return target.Protocol == IngestProtocol.Srt
            ? target.Url + (target.Url.Contains('?') ? "&" : "?") + "streamid=" + Uri.EscapeDataString(target.Secret)
            : target.Url.TrimEnd('/') + "/" + target.Secret;
    }

    private static IEnumerable<string> Encoder(StreamSettings s, StreamCodec codec, int fps, bool whip)
    {
        var k = s.VideoKbps;
        var gop = Num(fps * 2);
        var args = new List<string> { "-c:v" };
        switch (s.Encoder)
        {
            case StreamEncoder.Nvenc:
                args.AddRange([codec switch { StreamCodec.Hevc => "hevc_nvenc", StreamCodec.Av1 => "av1_nvenc", _ => "h264_nvenc" },
                    "-preset", "p5", "-tune", "hq", "-rc", s.RateControl == RateControl.Cbr ? "cbr" : "vbr"]);
                break;
            case StreamEncoder.Amf:
                args.AddRange([codec switch { StreamCodec.Hevc => "hevc_amf", StreamCodec.Av1 => "av1_amf", _ => "h264_amf" },
                    "-usage", "transcoding", "-quality", "balanced", "-rc", s.RateControl == RateControl.Cbr ? "cbr" : "vbr_peak"]);
                break;
            default:
                args.AddRange(["libx264", "-preset", FfmpegCommand.X264Presets.Contains(s.X264Preset) ? s.X264Preset : "veryfast"]);
                if (s.RateControl == RateControl.Cbr) args.AddRange(["-x264-params", "nal-hrd=cbr"]);
                break;
        }
        args.AddRange(["-b:v", $"{k}k"]);
        if (s.RateControl != RateControl.Abr)
            args.AddRange(["-maxrate", $"{(s.RateControl == RateControl.Cbr ? k : k * 3 / 2)}k", "-bufsize", $"{k * 2}k"]);
        args.AddRange(["-g", gop, "-keyint_min", gop, "-r", Num(fps)]);
        // WebRTC takes no B-frames, and H.264 there in its baseline profile.
        if (whip) args.AddRange(["-bf", "0"]);
        if (whip && codec == StreamCodec.H264) args.AddRange(["-profile:v", "baseline"]);
        return args;
    }

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
