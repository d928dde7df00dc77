/*
 * Tests StreamHealth, which grades a live stream from per-second encoder samples, and studio
 * samples if any, against a target frame rate and bitrate. Grade feeds healthy samples for seconds
 * 0 to 11, puts the given sample at second 12 and adds studio samples from second 3, then reads
 * the report from Now. The last test covers Count and Summary, which roll several reports up into
 * one line of text.
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class StreamHealthTests
{
    static HealthReport Grade(StreamStats last, long droppedBefore = 0, bool studio = false, long repeated = 0)
    {
        // Every grade here targets 60 fps at 6160 kb/s with a constant rate.
        var health = new StreamHealth(60, 6160, fromStudio: studio, constantRate: true);
        health.AddEncoder(0, new StreamStats(60, 6160, droppedBefore, 1));
        // droppedBefore defaults to 0, so the dropped count of the last sample shows up in the
        // problem text unchanged: 3 gives "3 frames dropped".
        for (var t = 1; t <= 12; t++) health.AddEncoder(t, t == 12 ? last : new StreamStats(60, 6160, droppedBefore, 1));
        // The fifth argument is the repeated count, which only a stream fed from the studio is
        // graded on.
        for (var t = 3; t <= 12; t++) health.AddStudio(t, 60, 5, 60, repeated, 0);
        return health.Now();
    }

    [Theory]
    [InlineData(60, 6160, 0, 1.0, HealthLevel.Ok, "")]
    [InlineData(60, 6160, 3, 1.0, HealthLevel.Warning, "3 frames dropped")]
    [InlineData(60, 6160, 30, 1.0, HealthLevel.Bad, "30 frames dropped")]
    [InlineData(60, 6160, 0, 0.5, HealthLevel.Warning, "the encoder falls behind (speed 0.95x)")]
    [InlineData(60, 100, 0, 1.0, HealthLevel.Ok, "")]
    public void The_encoder_is_graded_over_the_last_ten_seconds(double fps, double kbps, long dropped, double speed, HealthLevel level, string problem)
    {
        // Speed is averaged over the ten-second window. The 0.5 sample at second 12 plus nine 1.0
        // samples gives (9 + 0.5) / 10 = 0.95, the figure in the expected text.
        var report = Grade(new StreamStats(fps, kbps, dropped, speed));
        Assert.Equal(level, report.Level);
        Assert.Equal(problem, string.Join(" / ", report.Problems));
    }

    [Fact]
    public void A_slow_upload_under_a_constant_rate_is_bad()
    {
        var health = new StreamHealth(60, 6160, fromStudio: false, constantRate: true);
        // Eleven samples all run at 2000 kb/s under a 6160 target, and the first problem names
        // both rates.
        for (var t = 0; t <= 10; t++) health.AddEncoder(t, new StreamStats(60, 2000, 0, 1));
        var report = health.Now();
        Assert.Equal(HealthLevel.Bad, report.Level);
        Assert.StartsWith("the upload runs at 2000 of 6160 kb/s", report.Problems[0]);
    }

    [Fact]
    public void Late_studio_frames_count_against_a_studio_stream_only()
    {
        // The same three repeated studio frames give a Warning only when the stream comes from the
        // studio.
        Assert.Equal(HealthLevel.Warning, Grade(new StreamStats(60, 6160, 0, 1), studio: true, repeated: 3).Level);
        Assert.Equal(HealthLevel.Ok, Grade(new StreamStats(60, 6160, 0, 1), studio: false, repeated: 3).Level);
    }

    [Fact]
    public void Before_the_encoder_reports_the_grade_waits() =>
        Assert.Same(HealthReport.Waiting, new StreamHealth(60, 6000, false, true).Now());

    [Fact]
    public void The_summary_counts_the_grades_and_names_the_worst()
    {
        var health = new StreamHealth(60, 6160, fromStudio: false, constantRate: true);
        // Count tallies each report. Summary formats 65 seconds as 0:01:05 and quotes the problem
        // of the worst report.
        health.Count(new HealthReport(HealthLevel.Ok, "", [], 0, 0, 0, 60, 1, 6000, 0));
        health.Count(new HealthReport(HealthLevel.Warning, "", ["3 frames dropped"], 0, 0, 0, 60, 1, 6000, 3));
        Assert.Equal("stream report: 0:01:05 · 2 checks: 1 ok, 1 with a warning, 0 bad · worst: 3 frames dropped",
            health.Summary(TimeSpan.FromSeconds(65)));
    }
}
