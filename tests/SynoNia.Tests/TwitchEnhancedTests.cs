/*
 * Tests TwitchEnhanced, which reads a multi-rung encoder configuration and turns it into ffmpeg
 * arguments. Answer builds a reply with two video rungs, one audio track and one ingest template,
 * optionally with a status object in front. ParseResponse reads that reply into a Config, and the
 * Config's summary, publish address and status are checked. The JSON from BuildRequest is checked
 * field by field, and TwitchEnhancedFfmpeg.Build is checked on the parsed two-rung Config.
 */
using System.Text.Json.Nodes;
using SynoNia.Core.Streaming;
using static SynoNia.Core.Streaming.TwitchEnhanced;

namespace SynoNia.Tests;

public class TwitchEnhancedTests
{
    /// <summary>
    /// The status text is inserted right after the opening brace, so it must end with a comma.
    /// </summary>
    internal static string Answer(string status = "") =>
        "{" + status + """
        "meta":{"config_id":"cfg 1"},
        "ingest_endpoints":[{"protocol":"RTMPS","url_template":"rtmps://ingest.example/app/{stream_key}","authentication":"live_key"}],
        "encoder_configurations":[
          {"type":"obs_nvenc_hevc_tex","width":2560,"height":1440,"framerate":{"numerator":60,"denominator":1},"settings":{"bitrate":9000,"bf":2,"keyint_sec":2,"preset":"p5","profile":"main"}},
          {"type":"obs_nvenc_h264_tex","width":852,"height":480,"framerate":{"numerator":30,"denominator":1},"settings":{"bitrate":1000,"keyint_sec":2,"preset":"p4"}}],
        "audio_configurations":{"live":[{"codec":"aac","track_id":0,"channels":2,"settings":{"bitrate":160}}]}}
        """;

    /// <summary>
    /// A fresh Config is parsed on each access.
    /// </summary>
    internal static Config TwoRungs => ParseResponse(Answer());

    [Fact]
    public void ParseResponse_reads_the_rungs_audio_and_address()
    {
        var config = ParseResponse(Answer());
        Assert.Equal(Result.Success, config.Status);
        // The summary joins the rungs with + in the order of the answer.
        Assert.Equal("HEVC 2560×1440 60 fps 9000 kb/s + H.264 852×480 30 fps 1000 kb/s", config.Summary());
        Assert.Equal("p4", config.Video[1].Preset);
        Assert.Equal(new AudioTrack("aac", 0, 2, 160), config.Audio[0]);
        // PublishUrl fills {stream_key} and appends the config id as clientConfigId, encoding its
        // space as %20.
        Assert.Equal("rtmps://ingest.example/app/live_key?clientConfigId=cfg%201", config.PublishUrl(true));
    }

    [Theory]
    [InlineData("""{"result":"warning","html_en_us":"<b>Slow</b> upload"}""", Result.Warning, "Slow upload")]
    [InlineData("""{"result":"unsupported","html_en_us":"Not for this GPU"}""", Result.Unsupported, "Not for this GPU")]
    [InlineData("""{"result":"success"}""", Result.Success, "")]
    public void ParseResponse_reads_the_status(string status, Result result, string text)
    {
        var config = ParseResponse(Answer($"\"status\":{status},"));
        // Tags are stripped from html_en_us, and a status without that field gives empty text.
        Assert.Equal((result, text), (config.Status, config.StatusText));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    public void ParseResponse_refuses_what_is_not_an_answer(string json) =>
        Assert.Throws<TwitchEnhancedException>(() => ParseResponse(json));

    [Fact]
    public void BuildRequest_carries_the_key_machine_and_wish()
    {
        // 32UL << 30 is 32 × 2^30 bytes. The Machine is built from positional arguments.
        var machine = new Machine(8, 16, 4200, "CPU", 32UL << 30, 16UL << 30,
            [new Gpu("RTX", 0x10DE, 0x2684, 24UL << 30, 0, "31.0")], "10.0", 22631, "23H2", "4317", true, null, true, true);
        var json = JsonNode.Parse(BuildRequest("live_key", machine, new Wish(1920, 1080, 60, MaxTracks: 3), "2.0", ["h264", "h265"]))!;

        Assert.Equal("live_key", (string?)json["authentication"]);
        // The 16 passed as the machine's second argument appears as
        // capabilities.cpu.logical_cores.
        Assert.Equal(16, (int?)json["capabilities"]!["cpu"]!["logical_cores"]);
        Assert.Equal("RTX", (string?)json["capabilities"]!["gpu"]![0]!["model"]);
        Assert.Equal("h265", (string?)json["client"]!["supported_codecs"]![1]);
        var preferences = json["preferences"]!;
        Assert.Equal(60, (int?)preferences["framerate"]!["numerator"]);
        Assert.Equal(3, (int?)preferences["maximum_video_tracks"]);
        // The Wish sets no bitrate cap, so maximum_aggregate_bitrate is left out of the
        // preferences.
        Assert.Null(preferences["maximum_aggregate_bitrate"]);
    }

    [Fact]
    public void Ffmpeg_sends_one_stream_per_rung_with_the_target_last()
    {
        // The video input, the 2560×1440 size at 60 fps and the audio input are passed separately,
        // and the output target comes last.
        var args = TwitchEnhancedFfmpeg.Build(TwoRungs, ["-f", "lavfi", "-i", "testsrc2"], 2560, 1440, 60,
            ["-f", "lavfi", "-i", "sine"], "out.flv", "warning").ToList();

        Assert.Equal("out.flv", args[^1]);
        // Each rung maps one filter output, [v0] and [v1], and the audio comes from input 1.
        Assert.Equal(["[v0]", "[v1]", "1:a"], args.Where((_, i) => i > 0 && args[i - 1] == "-map"));
        Assert.Equal(["hevc_nvenc", "h264_nvenc"], [args[args.IndexOf("-c:v:0") + 1], args[args.IndexOf("-c:v:1") + 1]]);
        // Two seconds between keyframes in both rungs: 120 frames at 60 fps, 60 at 30 fps.
        Assert.Equal(["120", "60"], [args[args.IndexOf("-g:v:0") + 1], args[args.IndexOf("-g:v:1") + 1]]);
        // The enhanced codec tags list hvc1 then avc1, matching the HEVC and H.264 rungs.
        Assert.Equal("hvc1,avc1", args[args.IndexOf("-rtmp_enhanced_codecs") + 1]);
        // The second rung is scaled to 852×480 and reduced to 30 fps inside the filter graph,
        // ending in nv12.
        Assert.Contains("[s1]scale=852:480,fps=30,format=nv12[v1]", args[args.IndexOf("-filter_complex") + 1]);
    }
}
