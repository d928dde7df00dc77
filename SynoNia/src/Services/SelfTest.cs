/*
 * Builds a plain-text report of CPU topology, per-CPU load and parking, RAM and VRAM, the
 * foreground process, this program's affinity and the count of windowed processes, and writes it
 * to the given path. The steps run in that order, and any exception stops the rest: the lines
 * gathered so far, plus the exception text, are still written, and the return is 1 instead of 0.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using SynoNia.Win32;

namespace SynoNia.Services;

// `--self-test`: hardware verification from inside the machine. Reads every fact the UI shows and
// writes one report; no saved data or instance is used, so it is safe to run anywhere.
public static class SelfTest
{
    public static int Run(string outPath)
    {
        var output = new StringBuilder();
        try
        {
            var topo = LogicalProcessorInfo.Detect();
            output.AppendLine($"Logical CPUs: {topo.LogicalCpuCount}  AllMask=0x{topo.AllCpusMask:X}  CanPin={topo.CanPin} {topo.WhyCannotPin}");
            foreach (var ccd in topo.Ccds)
            {
                // Shifting by 20 turns bytes into MB, so 100663296 becomes 96; with no V-Cache CCD
                // detected, vcache prints false for every CCD.
                output.AppendLine($"  CCD{ccd.Index}: cpus {ccd.FirstCpu}-{ccd.LastCpu} mask=0x{ccd.Mask:X} L3={ccd.L3Bytes >> 20} MB cores={ccd.PhysicalCores} vcache={topo.VCacheCcd?.Index == ccd.Index}");
            }

            using var counters = new PdhCounterSource();
            counters.ReadCpus(); // prime the rate samples
            // The one-second gap gives the second read an interval to measure load over.
            Thread.Sleep(1000);
            var samples = counters.ReadCpus();
            output.AppendLine($"Counters available: {counters.Available}, rows={samples.Count}");
            foreach (var row in samples)
            {
                output.AppendLine($"  cpu{row.Cpu}: {row.LoadPercent:F1}% parked={row.Parked}");
            }
            var (total, avail) = counters.ReadRam();
            var (vused, vtotal) = counters.ReadVram();
            // Missing VRAM figures print as 0.
            output.AppendLine($"RAM {total >> 20}/{avail >> 20} MB   VRAM {vused.GetValueOrDefault() >> 20}/{vtotal.GetValueOrDefault() >> 20} MB");
            output.AppendLine($"Foreground pid: {new ForegroundWindow().ForegroundPid()}");

            var procs = new Kernel32ProcessControl();
            // Matching is by process name, so other running copies of this program are listed too.
            foreach (var match in procs.FindByName(Process.GetCurrentProcess().ProcessName))
            {
                output.AppendLine($"Self affinity: pid {match.Pid} mask=0x{match.Mask:X} err={match.Error}");
            }
            output.AppendLine($"Windowed processes: {ProcessLister.ListWindowed().Count}");

            File.WriteAllText(outPath, output.ToString());
            return 0;
        }
        catch (Exception e)
        {
            output.AppendLine("FAILED: " + e);
            File.WriteAllText(outPath, output.ToString());
            return 1;
        }
    }
}
