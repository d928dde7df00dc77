/*
 * Builds a hardware info page: the constructor reads the CPU name from the registry, turns the
 * topology from AppServices into fixed properties and one CcdRow per die, then starts Loop. Loop
 * samples sensors on the thread pool once a second and rewrites the observable text properties
 * through SensorText. Dispose cancels the shared token source, which ends Loop at its next check
 * or delay.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using SynoNia.Core.Telemetry;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public sealed record CcdRow(string Name, string Cpus, string L3, int Cores, string Role);

/// <summary>Hardware info page: identity, topology, and a live sensor feed.</summary>
public partial class CpuInfoViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Binary gigabyte divisor: 17179869184 bytes / GB gives 16, which the F0 format shows as "16".
    /// </summary>
    private const double GB = 1024.0 * 1024 * 1024;

    public string CpuName { get; }
    public int LogicalCpus { get; }
    public int PhysicalCores { get; }
    public string OsText { get; }
    public string PinText { get; }
    public ObservableCollection<CcdRow> Ccds { get; } = new();

    /// <summary>Live sensor lines — see SensorText. Seeded so they are non-null from construction.</summary>
    [ObservableProperty] private string cpuLiveText = "CPU –";
    [ObservableProperty] private string cpuTempText = string.Empty;
    [ObservableProperty] private string gpuLiveText = "GPU –";
    [ObservableProperty] private string gpuName = string.Empty;
    [ObservableProperty] private string ramText = "RAM –";
    [ObservableProperty] private string vramText = "VRAM –";

    public CpuInfoViewModel(AppServices s)
    {
        _s = s;
        var t = s.Topology;
        CpuName = ReadCpuName();
        LogicalCpus = t.LogicalCpuCount;
        PhysicalCores = t.Ccds.Sum(c => c.PhysicalCores);
        OsText = RuntimeInformation.OSDescription;
        // Three cases: when pinning is possible, the text names the V-Cache die and its affinity
        // mask in hex; otherwise WhyCannotPin is shown alone if every core has V-Cache, or after a
        // prefix if not.
        PinText = t.CanPin
            ? $"Games are pinned to CCD{t.VCacheCcd!.Index} (mask 0x{t.VCacheMask:X}). The other die is left to Windows and background apps."
            : (t.AllCoresHaveVCache ? t.WhyCannotPin : "Pinning is unavailable on this CPU: " + t.WhyCannotPin);
        foreach (var c in t.Ccds)
        {
            // Without pinning, a die is labelled only by whether it has V-Cache; with pinning, by
            // whether it is the game die, worded by whether the preferred die is the V-Cache one.
            string role = !t.CanPin
                ? (t.IsVCacheDie(c) ? "3D V-Cache on every core" : "No 3D V-Cache")
                : (t.IsGameDie(c)
                    ? (t.PreferredDieIsVCache ? "V-Cache die (games pinned here)" : "Games are pinned here")
                    : (t.PreferredDieIsVCache ? "Frequency die" : "Other die"));
            // Shifting the L3 size right by 20 gives mebibytes, so 100663296 bytes becomes "96
            // MB".
            Ccds.Add(new CcdRow($"CCD{c.Index}", $"{c.FirstCpu}-{c.LastCpu}", $"{c.L3Bytes >> 20} MB", c.PhysicalCores, role));
        }
        // Not awaited, because Loop catches its own exceptions.
        _ = Loop();
    }

    private async Task Loop()
    {
        // Cancellation ends the loop quietly; any other exception is logged and also ends it,
        // leaving the text properties at their last values.
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var snap = await Task.Run(() => _s.Sampler.Sample(null));
                CpuLiveText = SensorText.Cpu(snap);
                CpuTempText = SensorText.CpuTemperature(snap.CpuSensors);

                GpuName = snap.Gpu?.Name ?? "No NVIDIA GPU sensors (NVML not found)";
                GpuLiveText = SensorText.Gpu(snap.Gpu)
                    + (snap.Gpu?.MemoryMhz is int mem ? $" · memory {mem} MHz" : "");

                RamText = snap.RamTotalBytes > 0
                    ? $"RAM {snap.RamUsedBytes / GB:F1} / {snap.RamTotalBytes / GB:F0} GB"
                    : "RAM –";
                VramText = snap.VramUsedBytes is { } vu
                    ? (snap.VramTotalBytes is { } vt
                        ? $"VRAM {vu / GB:F1} / {vt / GB:F0} GB"
                        : $"VRAM {vu / GB:F1} GB")
                    : "VRAM n/a";

                // Dispose cancels this delay, which throws OperationCanceledException into the
                // quiet catch.
                await Task.Delay(1000, _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _s.Log.Log("cpu info loop error: " + ex.Message); }
    }

    private static string ReadCpuName()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (k?.GetValue("ProcessorNameString") as string)?.Trim() ?? "Unknown CPU";
        }
        catch { return "Unknown CPU"; }
    }

    public void Dispose() => _cts.Cancel();
}
