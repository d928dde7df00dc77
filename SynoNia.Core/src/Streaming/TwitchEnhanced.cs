using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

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

    /// <summary>
    /// One video track (a rung) Twitch asks for; the top rung comes first. The encoder settings
    /// Twitch gives with it: the keyframe interval in seconds, B-frames and NVENC's preset,
    /// profile, tune and multipass.
    /// </summary>
    public sealed record VideoTrack(Codec Codec, int Width, int Height, double Fps, int Kbps,
        int KeyintSec = 2, int BFrames = 2, string Preset = "p5", string Profile = "", string Tune = "hq",
        string Multipass = "qres");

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

    public static StreamCodec ToStreamCodec(Codec codec) => codec switch
    {
        Codec.Hevc => StreamCodec.Hevc,
        Codec.Av1 => StreamCodec.Av1,
        _ => StreamCodec.H264,
    };

    /// <summary>
    /// The GoLive request: the stream key as the authentication, what the machine is
    /// (capabilities), who asks (client, with the codecs it can send) and what is wished for
    /// (preferences). A null wish limit is left out.
    /// </summary>
    public static string BuildRequest(string streamKey, Machine machine, Wish wish, string version, IReadOnlyList<string> codecs)
    {
        var preferences = new JsonObject
        {
            ["width"] = wish.Width,
            ["height"] = wish.Height,
            ["framerate"] = new JsonObject { ["numerator"] = wish.Fps, ["denominator"] = 1 },
            ["canvas_width"] = wish.Width,
            ["canvas_height"] = wish.Height,
        };
        if (wish.MaxKbps is { } kbps) preferences["maximum_aggregate_bitrate"] = kbps * 1000L;
        if (wish.MaxTracks is { } tracks) preferences["maximum_video_tracks"] = tracks;
        return new JsonObject
        {
            ["service"] = "IVS",
            ["schema_version"] = "2024-06-04",
            ["authentication"] = streamKey,
            ["client"] = new JsonObject
            {
                ["name"] = "SynoNia",
                ["version"] = version,
                ["supported_codecs"] = new JsonArray(codecs.Select(c => (JsonNode?)c).ToArray()),
            },
            ["capabilities"] = new JsonObject
            {
                ["cpu"] = new JsonObject
                {
                    ["physical_cores"] = machine.PhysicalCores,
                    ["logical_cores"] = machine.LogicalCores,
                    ["speed"] = machine.CpuMhz,
                    ["name"] = machine.CpuName,
                },
                ["memory"] = new JsonObject { ["total"] = machine.MemoryTotal, ["free"] = machine.MemoryFree },
                ["gpu"] = new JsonArray(machine.Gpus.Select(g => (JsonNode?)new JsonObject
                {
                    ["model"] = g.Model,
                    ["vendor_id"] = g.VendorId,
                    ["device_id"] = g.DeviceId,
                    ["dedicated_video_memory"] = g.DedicatedMemory,
                    ["shared_system_memory"] = g.SharedMemory,
                    ["driver_version"] = g.DriverVersion,
                }).ToArray()),
                ["system"] = new JsonObject
                {
                    ["name"] = "Windows",
                    ["version"] = machine.OsVersion,
                    ["build"] = machine.WindowsBuild,
                    ["release"] = machine.WindowsRelease,
                    ["revision"] = machine.WindowsRevision,
                    ["bits"] = 64,
                },
                ["gaming_features"] = new JsonObject
                {
                    ["game_bar_enabled"] = machine.WindowsGameBarEnabled,
                    ["game_dvr_enabled"] = machine.GameDvrEnabled,
                    ["game_mode_enabled"] = machine.AutoGameModeEnabled,
                    ["hags_enabled"] = machine.HardwareGpuSchedulingEnabled,
                },
            },
            ["preferences"] = preferences,
        }.ToJsonString();
    }

    /// <summary>
    /// Reads Twitch's answer: its status (success when it gives none), the config id, the video
    /// rungs (an encoder type naming HEVC or AV1 gives that codec, else H.264), the live audio
    /// tracks and the endpoints. Throws <see cref="TwitchEnhancedException"/> when the answer is
    /// not a JSON object.
    /// </summary>
    public static Config ParseResponse(string json)
    {
        JsonObject root;
        try { root = JsonNode.Parse(json) as JsonObject ?? throw new TwitchEnhancedException("Twitch's answer was empty."); }
        catch (JsonException) { throw new TwitchEnhancedException("Twitch's answer could not be read."); }

        var status = root["status"] as JsonObject;
        var result = Text(status?["result"]).ToLowerInvariant() switch
        {
            "" or "success" => Result.Success,
            "warning" => Result.Warning,
            _ => Result.Unsupported,
        };
        var statusText = Regex.Replace(Text(status?["html_en_us"]), "<[^>]+>", "").Trim();

        var video = new List<VideoTrack>();
        foreach (var e in Items(root["encoder_configurations"]))
        {
            var type = Text(e["type"]);
            var settings = e["settings"] as JsonObject;
            var fps = e["framerate"] is JsonObject f ? Number(f["numerator"]) / Math.Max(1, Number(f["denominator"])) : 30;
            video.Add(new VideoTrack(
                type.Contains("hevc", StringComparison.OrdinalIgnoreCase) ? Codec.Hevc
                    : type.Contains("av1", StringComparison.OrdinalIgnoreCase) ? Codec.Av1 : Codec.H264,
                (int)Number(e["width"]), (int)Number(e["height"]), fps, (int)Number(settings?["bitrate"]),
                (int)Number(settings?["keyint_sec"], 2), (int)Number(settings?["bf"], 2),
                Text(settings?["preset"], "p5"), Text(settings?["profile"]), Text(settings?["tune"], "hq"),
                Text(settings?["multipass"], "qres")));
        }

        var audio = Items((root["audio_configurations"] as JsonObject)?["live"])
            .Select(a => new AudioTrack(Text(a["codec"], "aac"), (int)Number(a["track_id"]),
                (int)Number(a["channels"], 2), (int)Number((a["settings"] as JsonObject)?["bitrate"], 160)))
            .ToList();
        var endpoints = Items(root["ingest_endpoints"])
            .Select(e => new Endpoint(Text(e["protocol"]), Text(e["url_template"]),
                e["authentication"] is JsonValue auth ? auth.ToString() : null))
            .ToList();
        var configId = Text((root["meta"] as JsonObject)?["config_id"]);
        return new Config(result, statusText, configId, video, audio, endpoints);
    }

    private static IEnumerable<JsonObject> Items(JsonNode? node) => (node as JsonArray)?.OfType<JsonObject>() ?? [];

    private static string Text(JsonNode? node, string fallback = "")
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    private static double Number(JsonNode? node, double fallback = 0)
    {
        if (node is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
    }
}

/// <summary>Twitch refused the Enhanced Broadcasting request, or its answer could not be used.</summary>
public sealed class TwitchEnhancedException(string message) : Exception(message);
