/*
 * Checks the argument list FfmpegCommand.Build makes from stream settings, a capture source, an
 * ingest target and optional audio. Each value is read as the item after its flag. The cases cover
 * hardware screen capture with NVENC, x264 with download and scaling, the studio's raw pipes, a
 * Twitch Enhanced multi-rung target and a WHIP room.
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class FfmpegCommandTests
{
    static readonly StreamSettings Nvenc = new() { Encoder = StreamEncoder.Nvenc, OutputIndex = 1, Width = 1920, Height = 1080, Fps = 60, VideoKbps = 6000 };
    static readonly CaptureSource Screen = new(1, "DISPLAY2", 1920, 1080, false);
    static readonly IngestTarget Twitch = new(IngestProtocol.Rtmp, "rtmp://live.example/app/", "key1");

    /// <summary>
    /// Reads only the first occurrence of name, so a flag used more than once is checked at its
    /// first use.
    /// </summary>
    static string After(List<string> args, string name) => args[args.IndexOf(name) + 1];

    [Fact]
    public void A_screen_is_grabbed_on_the_card_and_sent_to_the_address_with_its_key()
    {
        var args = FfmpegCommand.Build(Nvenc, Screen, Twitch, new AudioInput("loop", 48000, 2));

        Assert.Equal("ddagrab=output_idx=1:framerate=60:draw_mouse=1", After(args, "-i"));
        Assert.Equal("h264_nvenc", After(args, "-c:v"));
        // A GOP of 120 frames is two seconds at the 60 fps set in Nvenc, and 6000k matches
        // VideoKbps.
        Assert.Equal(["6000k", "cbr", "120"], [After(args, "-b:v"), After(args, "-rc"), After(args, "-g")]);
        Assert.Equal("aac", After(args, "-c:a"));
        // The key is appended straight to the RTMP address, which already ends with a slash.
        Assert.Equal(["-f", "flv", "rtmp://live.example/app/key1"], args[^3..]);
        Assert.Equal("pipe:1", After(args, "-progress"));
    }

    [Fact]
    public void X264_on_a_smaller_output_takes_the_frames_into_memory_and_scales_them()
    {
        // The with expression copies Nvenc and changes only the listed fields, so OutputIndex and
        // Fps stay as shared.
        var args = FfmpegCommand.Build(Nvenc with { Encoder = StreamEncoder.X264, Width = 1280, Height = 720, X264Preset = "faster" },
            Screen, Twitch, null);

        Assert.EndsWith(",hwdownload,format=bgra", After(args, "-i"));
        Assert.Equal("scale=1280:720:flags=bicubic,format=yuv420p", After(args, "-vf"));
        Assert.Equal(["libx264", "faster"], [After(args, "-c:v"), After(args, "-preset")]);
        Assert.DoesNotContain("-c:a", args);
    }

    [Fact]
    public void The_studio_is_read_from_its_pipes()
    {
        var studio = CaptureSource.FromStudio(2560, 1440, "vpipe", "apipe", 30);
        var args = FfmpegCommand.Build(Nvenc, studio, Twitch, studio.StudioAudio);

        Assert.Equal(["-f", "rawvideo", "-pix_fmt", "bgra", "-video_size", "2560x1440", "-framerate", "30", "-i", "vpipe"],
            args.Skip(args.IndexOf("vpipe") - 9).Take(10));
        Assert.Equal(["f32le", "apipe"], [args[args.IndexOf("apipe") - 6], args[args.IndexOf("apipe")]]);
        Assert.Equal("1:a", args[args.LastIndexOf("-map") + 1]);
    }

    [Fact]
    public void An_Enhanced_target_sends_every_rung_to_Twitchs_own_address()
    {
        var config = TwitchEnhancedTests.TwoRungs;
        var target = new IngestTarget(IngestProtocol.Rtmp, config.PublishUrl(true)!, config.PublishKey(true), config);
        var args = FfmpegCommand.Build(Nvenc, new CaptureSource(0, "D1", 2560, 1440, true), target, null);

        Assert.Equal(config.PublishUrl(true), args[^1]);
        // There is one labelled output per rung in TwoRungs. With null audio the command still
        // carries a silent anullsrc source.
        Assert.Equal(2, args.Count(a => a.StartsWith("[v") && a.EndsWith("]")));
        Assert.Contains("anullsrc=r=48000:cl=stereo", args);
        Assert.Equal(10160, FfmpegCommand.TotalKbps(Nvenc, target));
    }

    [Fact]
    public void A_WebRTC_room_gets_opus_no_B_frames_and_the_secret_as_authorization()
    {
        var args = FfmpegCommand.Build(Nvenc, Screen, new IngestTarget(IngestProtocol.Whip, "https://room.example/whip", "tok"),
            new AudioInput("loop", 48000, 2));

        // -bf 0 turns B-frames off, and the secret travels in -authorization rather than in the
        // address.
        Assert.Equal(["libopus", "0", "tok"], [After(args, "-c:a"), After(args, "-bf"), After(args, "-authorization")]);
        Assert.Equal(["-f", "whip", "https://room.example/whip"], args[^3..]);
    }
}
