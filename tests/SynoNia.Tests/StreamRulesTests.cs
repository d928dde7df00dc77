/*
 * Table-driven checks of the pure helpers that turn a studio canvas and a destination into stream
 * settings. StreamSizes covers frame size, cleanup of typed sizes and aspect names. PlatformRules
 * covers codec choice and advice text, and the cleaners cover custom server addresses and YouTube
 * keys. Each case passes its inputs straight in and compares the return value, with no state
 * shared between cases.
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class StreamRulesTests
{
    [Theory]
    [InlineData(2560, 1080, 1920, 1080, true, 1920, 810)]   // H.264 stays inside the output
    [InlineData(2560, 1080, 1920, 1080, false, 2560, 1080)] // HEVC keeps the height and the shape
    [InlineData(1920, 1080, 1280, 720, true, 1280, 720)]
    [InlineData(0, 0, 1280, 720, true, 1280, 720)]          // no canvas
    public void Frame_keeps_the_canvas_shape(int cw, int ch, int w, int h, bool fitInside, int ew, int eh) =>
        Assert.Equal((ew, eh), StreamSizes.Frame(cw, ch, w, h, fitInside));

    [Theory]
    [InlineData(1921, 1081, 1920, 1080)]
    [InlineData(100, 100, 640, 360)]
    [InlineData(9000, 9000, 5120, 2160)]
    public void Clean_holds_a_typed_size_in_range_and_even(int w, int h, int ew, int eh) =>
        Assert.Equal((ew, eh), StreamSizes.Clean(w, h));

    [Theory]
    [InlineData(1920, 1080, "16:9")]
    [InlineData(3440, 1440, "21:9")]
    [InlineData(1000, 300, "10:3")]
    public void AspectOf_names_the_shape(int w, int h, string expected) => Assert.Equal(expected, StreamSizes.AspectOf(w, h));

    [Theory]
    [InlineData(Destination.YouTube, StreamEncoder.Nvenc, true, true, StreamCodec.Av1)]
    [InlineData(Destination.YouTube, StreamEncoder.Amf, false, true, StreamCodec.Hevc)]
    [InlineData(Destination.YouTube, StreamEncoder.X264, true, true, StreamCodec.H264)]
    [InlineData(Destination.Twitch, StreamEncoder.Nvenc, true, true, StreamCodec.H264)]
    public void Codec_follows_the_destination(Destination d, StreamEncoder e, bool av1, bool hevc, StreamCodec expected) =>
        Assert.Equal(expected, PlatformRules.Codec(d, e, av1, hevc));

    [Theory]
    [InlineData(Destination.Twitch, 1920, 1080, 60, 6000, true, 0, 0, "")]
    [InlineData(Destination.Twitch, 1920, 1080, 60, 9000, true, 0, 0, "Twitch takes at most about 8000 kb/s")]
    [InlineData(Destination.Twitch, 2560, 1440, 60, 8000, true, 0, 0, "Twitch shows H.264 up to 1080p")]
    [InlineData(Destination.YouTube, 1920, 1080, 60, 3500, true, 0, 0, "3500 kb/s is little for 1920×1080 at 60 fps")]
    [InlineData(Destination.YouTube, 1920, 1080, 60, 3500, false, 0, 0, "")]
    [InlineData(Destination.Site, 1920, 1080, 60, 6000, true, 2560, 1080, "The studio canvas is 21:9 and this output 16:9")]
    public void Advice_points_out_what_will_look_or_go_wrong(Destination d, int w, int h, int fps, int kbps, bool h264, int cw, int ch, string expected)
    {
        // The h264 flag changes the YouTube bitrate advice: 3500 kb/s at 1080p60 draws a warning
        // with H.264 and none without it. A 0×0 canvas skips the shape check, and only the start
        // of non-empty advice is compared.
        var advice = PlatformRules.Advice(d, new StreamOutput { Width = w, Height = h, Fps = fps, VideoKbps = kbps }, h264, cw, ch);
        if (expected.Length == 0) Assert.Equal("", advice);
        else Assert.StartsWith(expected, advice);
    }

    [Theory]
    [InlineData("rtmps://live.example/app", "rtmps://live.example/app")]
    [InlineData(" rtmp://x.example/live ", "rtmp://x.example/live")]
    [InlineData("https://x.example/live", null)]
    [InlineData("not an address", null)]
    public void CustomServer_takes_only_rtmp_addresses(string url, string? expected) => Assert.Equal(expected, CustomServer.CleanUrl(url));

    [Fact]
    public void YouTubeKey_takes_the_key_out_of_a_pasted_address() =>
        Assert.Equal("abcd-1234", YouTubeKey.Clean(" rtmp://a.rtmp.youtube.com/live2/abcd-1234 "));
}
