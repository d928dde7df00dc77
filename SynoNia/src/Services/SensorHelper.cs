using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using SynoNia.Core.Storage;

namespace SynoNia.Services;

/// <summary>
/// The elevated helper that streams sensor readings. Ships embedded in the app and is copied out on
/// first use.
///  - the carried version lives in the assembly's HelperVersion metadata;
///  - "installed" means the scheduled task exists AND the file it points at exists; "up to date"
///    additionally means the file carries the same version as the one embedded;
///  - repairing or disabling asks the running helper to stop first.
/// </summary>
public static class SensorHelper
{
    public const string TaskName = "MELVITRA HQ Helper";
    public const string OldTaskName = "MELVITRA X3D Sensors";
    public const string ExeName = "VELLETORHelper.exe";

    // Under ProgramData, so it can be installed once for every Windows account rather than once
    // per user.
    public static string InstalledDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVITRA", "VELLETOR", "helper");

    public static string InstalledExe => Path.Combine(InstalledDir, ExeName);

    /// <summary>
    /// Read once and kept in memory for the whole process; null when the build has no embedded
    /// helper.
    /// </summary>
    private static readonly Lazy<byte[]?> _embedded = new(() =>
    {
        using var source = typeof(SensorHelper).Assembly.GetManifestResourceStream(ExeName);
        if (source is null)
        {
            return null;
        }
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    });

    /// <summary>True when the helper is bundled in this build at all.</summary>
    public static bool IsAvailable => _embedded.Value is not null;

    /// <summary>
    /// Missing or unparsable metadata yields 0.0.0, which no real installed file version should
    /// match.
    /// </summary>
    public static Version CarriedVersion { get; } = Version.TryParse(
        typeof(SensorHelper).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "HelperVersion")?.Value,
        out var helperVersion) ? helperVersion : new Version(0, 0, 0);

    /// <summary>True when a helper process is actually running right now.</summary>
    public static bool IsRunning =>
        Process.GetProcessesByName("VELLETORHelper").Length > 0
        || Process.GetProcessesByName("MelvitraX3dSensors").Length > 0; // the helper's name before the rename

    /// <summary>
    /// Task exists <b>and</b> its target file exists, so a task left pointing at a file that is
    /// gone does not count as installed.
    /// </summary>
    public static bool IsInstalled() => TaskExists(TaskName) && File.Exists(InstalledExe);

    /// <summary>Only the task under its old name exists, so it can be removed and replaced.</summary>
    public static bool OnlyOldTask() => !TaskExists(TaskName) && TaskExists(OldTaskName);

    /// <summary>
    /// Installed, and carrying the same helper version this build carries. A helper of another
    /// version needs the re-enable that replaces it; <see cref="IsInstalled"/> alone could not tell.
    /// </summary>
    public static bool IsUpToDate()
    {
        try
        {
            if (_embedded.Value is null || !File.Exists(InstalledExe))
            {
                return false;
            }
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var installed))
            {
                return false;
            }
            return installed.Major == CarriedVersion.Major && installed.Minor == CarriedVersion.Minor
                && installed.Build == CarriedVersion.Build;
        }
        catch
        {
            return false;
        }
    }

    private static bool TaskExists(string name)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", $"/Query /TN \"{name}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi)!;
            // Both streams are drained before waiting so the child cannot stall on a full pipe.
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit(5000);
            // After 5 s without exit ExitCode throws, and the catch reports no task.
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the embedded helper into the data folder's setup directory, from where the elevated
    /// install runs it. Null when this build carries no helper.
    /// </summary>
    private static string? SetupCopy(string dataDir)
    {
        if (_embedded.Value is not { } bytes)
        {
            return null;
        }
        var helperDir = new DataLayout(dataDir).HelperSetup;
        Directory.CreateDirectory(helperDir);
        var target = Path.Combine(helperDir, ExeName);
        // Overwritten on every call, so the setup copy always matches this build.
        File.WriteAllBytes(target, bytes);
        return target;
    }

    /// <summary>UAC-gated install. Returns true when the task went in.</summary>
    public static bool TryEnableElevated(string dataDir)
    {
        var setup = SetupCopy(dataDir);
        // Fails without prompting when the build carries no helper.
        return setup is not null && RunElevated(setup, "--install");
    }

    /// <summary>
    /// Replace a broken or outdated install. Asks the running helper to stop first, because Windows
    /// will not let us overwrite a running exe.
    /// </summary>
    public static bool TryRepairElevated(string dataDir)
    {
        // Harmless when no helper is running.
        try { File.WriteAllText(Path.Combine(dataDir, "sensors.stop"), ""); } catch { /* ignore */ }

        var setup = SetupCopy(dataDir);
        return setup is not null && RunElevated(setup, "--install --repair");
    }

    /// <summary>UAC-gated teardown: removes both task names and stops the helper.</summary>
    public static bool TryDisableElevated(string dataDir)
    {
        try { File.WriteAllText(Path.Combine(dataDir, "sensors.stop"), ""); } catch { /* ignore */ }
        // "&" runs every step even when a task or process is missing; the exit code is the last
        // Delete's, the current task's, so an old-named task that is long gone does not fail it.
        return RunElevated("cmd.exe",
            "/c schtasks /End /TN \"MELVITRA X3D Sensors\" & schtasks /Delete /TN \"MELVITRA X3D Sensors\" /F & schtasks /End /TN \"MELVITRA HQ Helper\" & schtasks /Delete /TN \"MELVITRA HQ Helper\" /F");
    }

    /// <summary>
    /// The helper as an administrator would start it (diagnostics): the installed copy when it is
    /// up to date, otherwise a fresh copy of the one carried by this build.
    /// </summary>
    public static string? AdminExe(string dataDir) => IsUpToDate() ? InstalledExe : SetupCopy(dataDir);

    /// <summary>
    /// Win32Exception from runas covers a declined UAC prompt; a process still running after 60 s
    /// makes ExitCode throw instead.
    /// </summary>
    private static bool RunElevated(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }
            process.WaitForExit(60000);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // UAC declined
        }
    }

    public static string? LicenseText()
    {
        // Null when the build does not embed the license text.
        using var stream = typeof(SensorHelper).Assembly.GetManifestResourceStream("LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt");
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
