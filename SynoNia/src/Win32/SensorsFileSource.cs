using System.IO;
using SynoNia.Core.Telemetry;

namespace SynoNia.Win32;

/// <summary>Reads the VELLETOR bridge's CPU temperature file. Any failure (missing file,
/// unparseable contents, transient read conflict) reads as "no reading" rather than throwing.</summary>
public sealed class SensorsFileSource : ICpuSensorSource
{
    private readonly string _path;
    public SensorsFileSource(string path) { _path = path; }

    public CpuSensors? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            // Sharing write and delete lets opening succeed while the bridge still holds the file
            // open or replaces it.
            using var s = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var r = new StreamReader(s);
            return CpuSensorsJson.Parse(r.ReadToEnd());
        }
        catch { return null; }
    }
}
