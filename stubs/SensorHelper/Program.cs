// Stand-in for the elevated helper the app embeds and starts (SensorHelper.ExeName). The real one
// reads the processor's sensors through AMD's monitoring driver, which can't be had here; this one
// answers the same calls in the same formats:
//   --checkup <job> [value] --out <file>   one admin job of the checkup, answered as AdminResult JSON
//   --install [--repair]                   copies itself to the install folder, registers the logon
//                                          task the app looks for and starts it
//   --sensors (the task's start)           writes sensors.json every second until sensors.stop appears
using System.Diagnostics;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;
using SynoNia.Core.Checkup;
using SynoNia.Core.Storage;
using SynoNia.Core.Telemetry;

namespace SensorHelper;

public static class Program
{
    // The names the app's SensorHelper looks for.
    const string TaskName = "MELVITRA HQ Helper";
    const string OldTaskName = "MELVITRA X3D Sensors";
    static readonly string InstalledDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVITRA", "VELLETOR", "helper");

    /// <summary>The boot entries old "latency" guides set to yes; nothing else is ever touched.</summary>
    static readonly string[] TimerTweaks = ["useplatformclock", "useplatformtick", "disabledynamictick"];
    const string GraphicsDrivers = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    const string Missing = "missing";

    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--checkup") return Checkup(args);
        if (args.Length > 0 && args[0] == "--install") return Install();
        Sensors();
        return 0;
    }

    static int Checkup(string[] args)
    {
        int outAt = Array.IndexOf(args, "--out");
        if (outAt < 0 || outAt + 1 >= args.Length) return 2;
        string job = args.Length > 1 ? args[1] : "";
        string value = outAt > 2 ? args[2] : "";
        AdminResult result;
        try
        {
            result = job switch
            {
                "bcd-read" => new(true, null, null, ReadTweaks()),
                "bcd-remove" => SetTweaks(ReadTweaks(), "/deletevalue {current} {0}"),
                "bcd-restore" => SetTweaks(value.Split(',').Where(TimerTweaks.Contains).ToList(), "/set {current} {0} yes"),
                "hags-on" => new(true, null, SetHags("2"), null),
                "hags-undo" => new(true, null, SetHags(value), null),
                _ => new(false, "Unknown job: " + job, null, null),
            };
        }
        catch (Exception ex) { result = new(false, ex.Message, null, null); }
        File.WriteAllText(args[outAt + 1], JsonSerializer.Serialize(result, AdminResult.Json));
        return result.Ok ? 0 : 1;
    }

    /// <summary>The timer tweaks set in the current boot entry.</summary>
    static List<string> ReadTweaks()
    {
        var (code, output) = Run("bcdedit.exe", "/enum {current}");
        if (code != 0) throw new InvalidOperationException("bcdedit: " + output.Trim());
        return TimerTweaks.Where(t => output.Split('\n').Any(line =>
            line.StartsWith(t + " ", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>Runs one bcdedit command per tweak; the answer lists the tweaks it changed.</summary>
    static AdminResult SetTweaks(List<string> tweaks, string command)
    {
        var done = new List<string>();
        foreach (var t in tweaks)
        {
            var (code, output) = Run("bcdedit.exe", command.Replace("{0}", t));
            if (code != 0) return new(false, $"bcdedit could not change {t}: {output.Trim()}", null, done);
            done.Add(t);
        }
        return new(true, null, null, done);
    }

    /// <summary>Sets HwSchMode (2 is on) or, for "missing", removes it; returns what stood before.</summary>
    static string SetHags(string value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(GraphicsDrivers, writable: true);
        string previous = key.GetValue("HwSchMode") is int old ? old.ToString() : Missing;
        if (value == Missing) key.DeleteValue("HwSchMode", throwOnMissingValue: false);
        else key.SetValue("HwSchMode", int.Parse(value), RegistryValueKind.DWord);
        return previous;
    }

    /// <summary>Installs this file as the logon task and starts it; a running helper is stopped first.</summary>
    static int Install()
    {
        var self = Environment.ProcessPath!;
        var target = Path.Combine(InstalledDir, Path.GetFileName(self));
        var stop = StopFile();
        var others = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(self))
            .Where(p => p.Id != Environment.ProcessId).ToList();
        foreach (var p in others)
            using (p)
            {
                // The app asked it to stop through sensors.stop; one that does not listen is ended.
                if (!p.WaitForExit(10_000)) p.Kill();
            }
        Directory.CreateDirectory(InstalledDir);
        if (!string.Equals(self, target, StringComparison.OrdinalIgnoreCase)) File.Copy(self, target, overwrite: true);
        Run("schtasks.exe", $"/Delete /TN \"{OldTaskName}\" /F");
        var (code, _) = Run("schtasks.exe", $"/Create /TN \"{TaskName}\" /TR \"\\\"{target}\\\" --sensors\" /SC ONLOGON /RL HIGHEST /F");
        if (code != 0) return code;
        try { File.Delete(stop); } catch { }
        return Run("schtasks.exe", $"/Run /TN \"{TaskName}\"").Code;
    }

    /// <summary>Writes the reading to sensors.json every second until sensors.stop appears, then removes the stop.</summary>
    static void Sensors()
    {
        var path = new DataLayout(DataFolders.Resolve()).Sensors;
        var stop = StopFile();
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        while (!File.Exists(stop))
        {
            try
            {
                // Written aside and moved over, so the app never reads half a file.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new CpuSensors(DateTimeOffset.Now, ReadTemperature()), json));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (IOException) { }   // the app is reading it, or the data folder is not there yet
            Thread.Sleep(1000);
        }
        try { File.Delete(stop); } catch { }
    }

    static string StopFile() => Path.Combine(DataFolders.Resolve(), "sensors.stop");

    /// <summary>
    /// The warmest ACPI thermal zone in °C (the zones report tenths of a kelvin); AMD's package
    /// sensor needs its driver. Null when the firmware names no zone.
    /// </summary>
    static double? ReadTemperature()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            double? warmest = null;
            foreach (var zone in searcher.Get())
                using (zone)
                {
                    double c = Convert.ToDouble(zone["CurrentTemperature"]) / 10 - 273.15;
                    warmest = Math.Max(warmest ?? c, c);
                }
            return warmest is { } t ? Math.Round(t, 1) : null;
        }
        catch (ManagementException) { return null; }
    }

    static (int Code, string Output) Run(string exe, string arguments)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        var output = stdoutTask.Result;
        p.WaitForExit();
        return (p.ExitCode, output + error);
    }
}
