/*
 * Snapshot of stream health metrics, its level and problems, formatted into one log line.
 */
namespace SynoNia.Core.Streaming;

public sealed record HealthReport(HealthLevel Level, string Headline,
    IReadOnlyList<string> Problems, double StudioFps, double RepeatedPct,
    double RenderMs, double EncoderFps, double Speed, double Kbps, long Dropped, long AudioGaps = 0)
{
    /// <summary>
    /// Shared zeroed placeholder with no problems and a Measuring… headline.
    /// </summary>
    public static readonly HealthReport Waiting = new(HealthLevel.Waiting, "Measuring…",
        Array.Empty<string>(), 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Studio figures appear only when studio is true, and problems only when there are any.
    /// Invariant formatting keeps dots as decimal separators, so a Kbps of 4500 prints as 4.5 Mb/s.
    /// </summary>
    public string LogLine(bool studio) =>
        $"stream health: {Level.ToString().ToLowerInvariant()}" +
        (studio ? FormattableString.Invariant($" · studio {StudioFps:F1} fps, {RepeatedPct:F1} % repeated, draw {RenderMs:F1} ms, sound gaps {AudioGaps}") : "") +
        FormattableString.Invariant($" · encoder {EncoderFps:F1} fps, speed {Speed:F2}x, {Kbps / 1000d:F1} Mb/s, dropped {Dropped}") +
        (Problems.Count > 0 ? " · " + string.Join(" / ", Problems) : "");
}
