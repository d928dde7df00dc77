using System.Text.Json;

namespace SynoNia.Core.Telemetry;

/// <summary>
/// The CPU sensor reading the elevated helper writes to sensors.json: when it was taken and the
/// package temperature (null when the helper could not read it).
/// </summary>
public sealed record CpuSensors(DateTimeOffset At, double? PackageTempC)
{
    /// <summary>A reading older than this is stale: the helper has stopped or hangs.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(10);

    /// <summary>True while the reading is at most <see cref="MaxAge"/> away from
    /// <paramref name="now"/>.</summary>
    public bool IsFresh(DateTimeOffset now) => (now - At).Duration() <= MaxAge;
}

/// <summary>
/// The sensors.json format shared with the helper, one object with camel-case names:
/// <c>{"at":"2025-01-31T20:15:00+01:00","packageTempC":61.5}</c>.
/// A missing "at" reads as a stale reading.
/// </summary>
public static class CpuSensorsJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The reading in <paramref name="json"/>; null for a JSON null. Throws
    /// <see cref="JsonException"/> on text that is not the format.</summary>
    public static CpuSensors? Parse(string json) => JsonSerializer.Deserialize<CpuSensors>(json, Options);
}
