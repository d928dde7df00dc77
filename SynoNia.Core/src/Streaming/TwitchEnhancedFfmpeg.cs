using System.Globalization;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The FFmpeg arguments for Twitch Enhanced Broadcasting: one picture split and scaled into every
/// rung Twitch asked for, each encoded on the graphics card with the rung's own settings and with
/// keyframes at the same moments in every rung, plus one AAC track, sent as one multi-track FLV.
/// </summary>
public static class TwitchEnhancedFfmpeg
{
    /// <summary>
    /// The inputs come first and the output target last, so a caller can put output options just
    /// before it. The pair "-rtmp_enhanced_codecs &lt;list&gt;" tells the RTMP side which codecs go out.
    /// </summary>
    public static IEnumerable<string> Build(TwitchEnhanced.Config config, IReadOnlyList<string> videoIn,
        int width, int height, int fps, IReadOnlyList<string> audioIn, string target, string logLevel)
    {
        if (config.Video.Count == 0) throw new TwitchEnhancedException("Twitch asked for no video tracks.");
        var args = new List<string> { "-hide_banner", "-loglevel", logLevel };
        args.AddRange(videoIn);
        args.AddRange(audioIn);
        var audioIndex = videoIn.Count(a => a == "-i");

        // One picture, split once per rung; each branch is scaled, and dropped to the rung's own
        // rate where that is lower than the picture's.
        var graph = $"[0:v]split={config.Video.Count}" + string.Concat(config.Video.Select((_, i) => $"[s{i}]"));
        for (var i = 0; i < config.Video.Count; i++)
        {
            var v = config.Video[i];
            var rate = (int)Math.Round(v.Fps);
            graph += $";[s{i}]" + (v.Width == width && v.Height == height ? "null" : $"scale={v.Width}:{v.Height}")
                + (rate > 0 && rate < fps ? $",fps={rate}" : "") + $",format=nv12[v{i}]";
        }
        args.AddRange(["-filter_complex", graph]);

        for (var i = 0; i < config.Video.Count; i++)
        {
            var v = config.Video[i];
            var gop = Num(Math.Max(1, v.KeyintSec) * Math.Max(1, (int)Math.Round(v.Fps)));
            var s = $":v:{i}";
            args.AddRange(["-map", $"[v{i}]",
                "-c" + s, v.Codec switch { TwitchEnhanced.Codec.Hevc => "hevc_nvenc", TwitchEnhanced.Codec.Av1 => "av1_nvenc", _ => "h264_nvenc" },
                "-b" + s, $"{v.Kbps}k", "-maxrate" + s, $"{v.Kbps}k", "-bufsize" + s, $"{v.Kbps * 2}k",
                "-rc" + s, "cbr", "-bf" + s, Num(v.BFrames), "-preset" + s, v.Preset, "-tune" + s, v.Tune,
                "-multipass" + s, v.Multipass, "-g" + s, gop, "-keyint_min" + s, gop, "-no-scenecut" + s, "1"]);
            if (v.Profile.Length > 0) args.AddRange(["-profile" + s, v.Profile]);
        }

        var audio = config.Audio.FirstOrDefault();
        args.AddRange(["-map", $"{audioIndex}:a", "-c:a", "aac", "-b:a", $"{audio?.Kbps ?? 160}k",
            "-ac", Num(audio?.Channels ?? 2), "-ar", "48000"]);
        args.AddRange(["-rtmp_enhanced_codecs", string.Join(",", config.Video.Select(v => v.Codec switch
        {
            TwitchEnhanced.Codec.Hevc => "hvc1",
            TwitchEnhanced.Codec.Av1 => "av01",
            _ => "avc1",
        }).Distinct())]);
        args.AddRange(["-f", "flv", target]);
        return args;
    }

    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
