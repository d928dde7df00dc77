namespace SynoNia.Core.Studio;

/// <summary>Choosing among the modes a camera reports, and wording them for the streamer.</summary>
public static class CameraModes
{
    /// <summary>
    /// The mode a new camera starts with: the largest picture up to 1920×1080 at up to 60 fps
    /// (any mode when the camera has none of those), then the highest rate, then an uncompressed
    /// format before a compressed one.
    /// </summary>
    public static CameraMode Best(IReadOnlyList<CameraMode> modes)
    {
        var usual = modes.Where(m => m.Width * m.Height <= 1920 * 1080 && m.Fps <= 60).ToList();
        return (usual.Count > 0 ? usual : modes)
            .OrderByDescending(m => m.Width * m.Height)
            .ThenByDescending(m => m.Fps)
            .ThenBy(m => FormatRank(m.Format))
            .First();
    }

    /// <summary>
    /// The mode nearest to what was asked: that size when the camera has it, then that format
    /// when one is named, then the nearest rate. Without the size, the best mode.
    /// </summary>
    public static CameraMode Pick(IReadOnlyList<CameraMode> modes, int width, int height, int fps, string format)
    {
        var sized = modes.Where(m => m.Width == width && m.Height == height).ToList();
        if (sized.Count == 0) return Best(modes);
        return sized
            .OrderBy(m => format.Length > 0 && !m.Format.Equals(format, StringComparison.OrdinalIgnoreCase))
            .ThenBy(m => Math.Abs(m.Fps - fps))
            .ThenBy(m => FormatRank(m.Format))
            .First();
    }

    /// <summary>The sizes the camera offers, largest first.</summary>
    public static IEnumerable<(int Width, int Height)> Resolutions(IReadOnlyList<CameraMode> modes) =>
        modes.Select(m => (m.Width, m.Height)).Distinct().OrderByDescending(r => r.Width * r.Height).ThenByDescending(r => r.Width);

    /// <summary>"1080p · 1920×1080" for a 16:9 size, else "640×480".</summary>
    public static string ResolutionLabel(int width, int height) =>
        width * 9 == height * 16 ? $"{height}p · {width}×{height}" : $"{width}×{height}";

    /// <summary>The frame rates the camera offers at that size, lowest first.</summary>
    public static List<int> Rates(IReadOnlyList<CameraMode> modes, int width, int height) =>
        modes.Where(m => m.Width == width && m.Height == height).Select(m => m.Fps).Distinct().Order().ToList();

    /// <summary>The formats the camera offers at that size and rate, uncompressed first.</summary>
    public static IEnumerable<string> Formats(IReadOnlyList<CameraMode> modes, int width, int height, int fps) =>
        modes.Where(m => m.Width == width && m.Height == height && m.Fps == fps)
            .Select(m => m.Format).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(FormatRank);

    /// <summary>A format worded for the streamer; empty means the camera chooses.</summary>
    public static string FormatLabel(string format) => format.ToUpperInvariant() switch
    {
        "" => "Automatic",
        "MJPG" or "MJPEG" => "MJPEG (compressed)",
        "H264" => "H.264 (compressed)",
        "NV12" or "YUY2" or "I420" or "RGB24" or "RGB32" => format.ToUpperInvariant() + " (uncompressed)",
        var other => other,
    };

    /// <summary>A saved list such as "mjpg, NV12" as a set of upper-cased formats.</summary>
    public static HashSet<string> ParseFormats(string saved) =>
        saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => f.ToUpperInvariant()).ToHashSet();

    /// <summary>Formats as one saved setting: upper-cased, each once, comma-separated.</summary>
    public static string JoinFormats(IEnumerable<string> formats) =>
        string.Join(",", formats.Where(f => f.Trim().Length > 0).Select(f => f.Trim().ToUpperInvariant()).Distinct());

    static int FormatRank(string format) => format.ToUpperInvariant() switch
    {
        "NV12" => 0,
        "YUY2" => 1,
        "MJPG" or "MJPEG" => 3,
        "H264" => 4,
        _ => 2,
    };
}
