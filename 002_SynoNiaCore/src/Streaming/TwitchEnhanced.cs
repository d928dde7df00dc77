namespace SynoNia.Core.Streaming;

/// <summary>
/// Twitch Enhanced Broadcasting: Twitch's ingest is told what the machine is and what we would
/// like, and answers with the tracks to send (one picture in several sizes) and where to send them.
/// </summary>
public static class TwitchEnhanced
{
    /// <summary>How Twitch took the request.</summary>
    public enum Result { Success, Warning, Unsupported }

    public enum Codec { H264, Hevc, Av1 }

    /// <summary>What we would like from Twitch. A null limit is left to Twitch.</summary>
    public sealed record Wish(int Width, int Height, int Fps, int? MaxKbps = null, int? MaxTracks = null);

    /// <summary>One video track (a rung) Twitch asks for; the top rung comes first.</summary>
    public sealed record VideoTrack(Codec Codec, int Width, int Height, double Fps, int Kbps);

    public sealed record AudioTrack(string Codec, int TrackId, int Channels, int Kbps);

    /// <summary>
    /// An address to send to. "{stream_key}" in the template stands for the key, which Twitch
    /// gives as the authentication.
    /// </summary>
    public sealed record Endpoint(string Protocol, string UrlTemplate, string? Authentication);

    /// <summary>Twitch's answer: the tracks to send and where to send them.</summary>
    public sealed record Config(Result Status, string StatusText, string ConfigId,
        IReadOnlyList<VideoTrack> Video, IReadOnlyList<AudioTrack> Audio, IReadOnlyList<Endpoint> Endpoints)
    {
        /// <summary>The video tracks, top first, e.g. "HEVC 2560×1440 60 fps 9000 kb/s + H.264 …".</summary>
        public string Summary() => Video.Count == 0
            ? "no video tracks"
            : string.Join(" + ", Video.Select(v => FormattableString.Invariant(
                $"{CodecName(v.Codec)} {v.Width}×{v.Height} {v.Fps:0.##} fps {v.Kbps} kb/s")));

        /// <summary>
        /// The whole address to send to, key included, from the first RTMP or RTMPS endpoint that
        /// carries a key; null when there is none. With <paramref name="supportsPatch"/> (the
        /// sender sends Twitch's tracks as asked) the key carries Twitch's config id as a query.
        /// </summary>
        public string? PublishUrl(bool supportsPatch)
        {
            if (Rtmp() is not { } endpoint) return null;
            var key = Key(endpoint, supportsPatch);
            return endpoint.UrlTemplate.Contains("{stream_key}")
                ? endpoint.UrlTemplate.Replace("{stream_key}", key)
                : endpoint.UrlTemplate.TrimEnd('/') + "/" + key;
        }

        /// <summary>
        /// The key of the endpoint <see cref="PublishUrl"/> uses, "" when there is none. With
        /// <paramref name="enhanced"/> it carries Twitch's config id as a query.
        /// </summary>
        public string PublishKey(bool enhanced) => Rtmp() is { } endpoint ? Key(endpoint, enhanced) : "";

        private Endpoint? Rtmp() => Endpoints.FirstOrDefault(e =>
            e.Protocol.StartsWith("RTMP", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(e.Authentication));

        private string Key(Endpoint endpoint, bool withConfig) => endpoint.Authentication
            + (withConfig && ConfigId.Length > 0 ? "?clientConfigId=" + Uri.EscapeDataString(ConfigId) : "");

        private static string CodecName(Codec codec) => codec switch
        {
            Codec.Hevc => "HEVC",
            Codec.Av1 => "AV1",
            _ => "H.264",
        };
    }

    /// <summary>
    /// The machine, as the request tells Twitch of it. Memory is in bytes; WindowsRelease is the
    /// feature update (e.g. "23H2") and WindowsRevision the update revision (UBR). A null setting
    /// is unknown.
    /// </summary>
    public sealed record Machine(
        int PhysicalCores, int LogicalCores, uint? CpuMhz, string? CpuName,
        ulong MemoryTotal, ulong MemoryFree, IReadOnlyList<Gpu> Gpus,
        string OsVersion, int WindowsBuild, string WindowsRelease, string WindowsRevision,
        bool? WindowsGameBarEnabled, bool? GameDvrEnabled, bool? AutoGameModeEnabled,
        bool HardwareGpuSchedulingEnabled);

    /// <summary>A graphics card; memory is in bytes, the driver version null when unknown.</summary>
    public sealed record Gpu(string Model, uint VendorId, uint DeviceId,
        ulong DedicatedMemory, ulong SharedMemory, string? DriverVersion);
}

/// <summary>Twitch refused the Enhanced Broadcasting request, or its answer could not be used.</summary>
public sealed class TwitchEnhancedException(string message) : Exception(message);
