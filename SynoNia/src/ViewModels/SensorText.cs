using SynoNia.Core.Telemetry;

namespace SynoNia.ViewModels;

/// <summary>The live sensor lines the game page, the CPU page and the settings show.</summary>
public static class SensorText
{
    /// <summary>"CPU 35 % · 61 °C · 4850 MHz": the load, then the temperature while the helper's
    /// reading is fresh, then the dies' mean effective clock when there is one.</summary>
    public static string Cpu(Snapshot s)
    {
        if (!s.CountersAvailable) return "CPU –";
        var text = $"CPU {s.CpuTotal:F0} %";
        if (s.CpuSensors is { PackageTempC: { } temp } c && c.IsFresh(DateTimeOffset.Now)) text += $" · {temp:F0} °C";
        var clocks = s.Ccds.Where(d => d.EffectiveMhz > 0).Select(d => d.EffectiveMhz).ToList();
        if (clocks.Count > 0) text += $" · {clocks.Average():F0} MHz";
        return text;
    }

    /// <summary>"GPU 40 % · 65 °C · 220 W · 2610 MHz", with what the GPU gave; "GPU –" without one.</summary>
    public static string Gpu(GpuStats? g)
    {
        if (g is null) return "GPU –";
        var parts = new List<string>();
        if (g.LoadPercent is { } load) parts.Add($"{load} %");
        if (g.TemperatureC is { } temp) parts.Add($"{temp} °C");
        if (g.PowerWatts is { } watts) parts.Add($"{watts:F0} W");
        if (g.CoreMhz is { } mhz) parts.Add($"{mhz} MHz");
        if (g.FanPercent is { } fan) parts.Add($"fan {fan} %");
        return parts.Count == 0 ? "GPU –" : "GPU " + string.Join(" · ", parts);
    }

    /// <summary>The CPU package temperature, or why there is none.</summary>
    public static string CpuTemperature(CpuSensors? c) =>
        c is null ? "No CPU temperature: the sensor helper is not running."
        : !c.IsFresh(DateTimeOffset.Now) ? "No recent CPU temperature: the sensor helper has stopped writing."
        : c.PackageTempC is { } temp ? $"CPU {temp:F0} °C"
        : "The sensor helper runs but could not read the CPU temperature.";
}
