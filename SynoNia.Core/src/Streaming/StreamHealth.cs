namespace SynoNia.Core.Streaming;

/// <summary>One progress report of the encoder: its frame rate, bitrate, frames dropped so far and speed.</summary>
public sealed record StreamStats(double Fps, double BitrateKbps, long DropFrames, double Speed);

/// <summary>
/// The health of a running stream, graded over the last ten seconds from the encoder's progress
/// and, for a studio stream, the studio's own per-second numbers. Samples come from other threads.
/// </summary>
public sealed class StreamHealth(int fps, int totalKbps, bool fromStudio, bool constantRate)
{
    private const double Window = 10;
    private readonly object _gate = new();
    private readonly List<(double T, StreamStats Stats)> _encoder = [];
    private readonly List<(double T, double Fps, double RenderMs, long Frames, long Repeated, long Gaps)> _studio = [];
    private int _checks, _ok, _warnings, _bad;
    private HealthReport? _worst;

    /// <summary>True when the stream is fed by the studio, whose numbers are then graded too.</summary>
    public bool FromStudio { get; } = fromStudio;

    /// <summary>Adds the encoder's progress at <paramref name="t"/> seconds.</summary>
    public void AddEncoder(double t, StreamStats stats)
    {
        lock (_gate)
        {
            _encoder.Add((t, stats));
            // One sample older than the window is kept as the baseline of the drop count.
            while (_encoder.Count > 2 && _encoder[1].T < t - Window) _encoder.RemoveAt(0);
        }
    }

    /// <summary>Adds one second of the studio: its rate, draw time, frames, repeated frames and sound gaps.</summary>
    public void AddStudio(double t, double fps, double renderMs, long frames, long repeated, long gaps)
    {
        lock (_gate)
        {
            _studio.Add((t, fps, renderMs, frames, repeated, gaps));
            _studio.RemoveAll(s => s.T < t - Window);
        }
    }

    /// <summary>The grade of the last ten seconds; Waiting until the encoder has reported.</summary>
    public HealthReport Now()
    {
        lock (_gate)
        {
            if (_encoder.Count == 0) return HealthReport.Waiting;
            var since = _encoder[^1].T - Window;
            var recent = _encoder.Where(e => e.T > since).Select(e => e.Stats).ToList();
            var baseline = _encoder[0].T <= since ? _encoder[0].Stats.DropFrames : 0;
            var encoderFps = recent.Average(s => s.Fps);
            var speed = recent.Average(s => s.Speed);
            var kbps = recent.Average(s => s.BitrateKbps);
            var dropped = Math.Max(0, recent[^1].DropFrames - baseline);

            var level = HealthLevel.Ok;
            var problems = new List<string>();
            void Flag(bool bad, string problem)
            {
                problems.Add(problem);
                var l = bad ? HealthLevel.Bad : HealthLevel.Warning;
                if (l > level) level = l;
            }

            if (encoderFps < fps * 0.9)
                Flag(encoderFps < fps * 0.75, $"the encoder makes {encoderFps:F0} of {fps} frames a second");
            if (speed < 0.97)
                Flag(speed < 0.9, $"the encoder falls behind (speed {speed:F2}x)");
            if (dropped > 0)
                Flag(dropped > fps * Window * 0.01, $"{dropped} frames dropped");
            if (constantRate && totalKbps > 0 && kbps < totalKbps * 0.7)
                Flag(kbps < totalKbps * 0.4, $"the upload runs at {kbps:F0} of {totalKbps} kb/s: the connection may not keep up");

            double studioFps = 0, renderMs = 0, repeatedPct = 0;
            long gaps = 0;
            if (FromStudio && _studio.Count > 0)
            {
                studioFps = _studio.Average(s => s.Fps);
                renderMs = _studio.Average(s => s.RenderMs);
                var frames = _studio.Sum(s => s.Frames);
                repeatedPct = frames > 0 ? _studio.Sum(s => s.Repeated) * 100d / frames : 0;
                gaps = _studio.Sum(s => s.Gaps);
                if (studioFps < fps * 0.9)
                    Flag(studioFps < fps * 0.75, $"the studio draws {studioFps:F0} of {fps} frames a second");
                if (repeatedPct > 2)
                    Flag(repeatedPct > 10, $"{repeatedPct:F1} % of the frames were repeated because drawing was late");
                if (gaps > 0)
                    Flag(false, $"{gaps} gaps in the sound");
            }

            var headline = level switch
            {
                HealthLevel.Ok => "All good",
                HealthLevel.Warning => "Some trouble",
                _ => "In trouble",
            };
            return new HealthReport(level, headline, problems, studioFps, repeatedPct, renderMs,
                encoderFps, speed, kbps, dropped, gaps);
        }
    }

    /// <summary>Counts a grade towards the report at the end.</summary>
    public void Count(HealthReport report)
    {
        lock (_gate)
        {
            if (report.Level == HealthLevel.Waiting) return;
            _checks++;
            if (report.Level == HealthLevel.Ok) _ok++;
            else if (report.Level == HealthLevel.Warning) _warnings++;
            else _bad++;
            if (_worst is null || report.Level > _worst.Level) _worst = report;
        }
    }

    /// <summary>The report for the log, e.g. "stream report: 0:12:30 · 75 checks: 73 ok, 2 with a warning, 0 bad · worst: …".</summary>
    public string Summary(TimeSpan duration)
    {
        lock (_gate)
        {
            var length = duration.ToString(@"h\:mm\:ss");
            if (_checks == 0) return $"stream report: {length} · too short to grade";
            return $"stream report: {length} · {_checks} checks: {_ok} ok, {_warnings} with a warning, {_bad} bad"
                + (_worst is { Problems.Count: > 0 } worst ? " · worst: " + string.Join(" / ", worst.Problems) : "");
        }
    }
}
