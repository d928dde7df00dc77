/*
 * Checks the log line HealthReport builds. Studio figures appear only when asked, values are
 * rounded to one decimal (2.26 to 2.3, 59.94 to 59.9), 5500 kbps shows as 5.5 Mb/s, and problems
 * are joined by " / ".
 */
using SynoNia.Core.Streaming;

namespace SynoNia.Tests;

public class HealthReportTests
{
    [Fact]
    public void LogLine_AddsStudioFiguresAndProblemsOnlyWhenThere()
    {
        var bad = new HealthReport(HealthLevel.Bad, "Dropping frames", new[] { "encoder slow", "uplink full" },
            58.5, 2.26, 4.5, 59.94, 0.98, 5500, 12, 3);

        Assert.Equal("stream health: bad · studio 58.5 fps, 2.3 % repeated, draw 4.5 ms, sound gaps 3"
            + " · encoder 59.9 fps, speed 0.98x, 5.5 Mb/s, dropped 12 · encoder slow / uplink full", bad.LogLine(studio: true));
        Assert.Equal("stream health: bad · encoder 59.9 fps, speed 0.98x, 5.5 Mb/s, dropped 12 · encoder slow / uplink full",
            bad.LogLine(studio: false));
        // With a single problem, no separator is written.
        Assert.DoesNotContain(" / ", (bad with { Problems = new[] { "one" } }).LogLine(false));
        Assert.EndsWith("dropped 0", HealthReport.Waiting.LogLine(false));
    }
}
