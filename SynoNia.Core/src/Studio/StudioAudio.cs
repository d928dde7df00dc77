using System.Text.Json.Serialization;

namespace SynoNia.Core.Studio;

/// <summary>
/// What an audio channel carries. Source is the sound of a video source.
/// </summary>
public enum AudioKind
{
    GamePc,
    Mic,
    Talkie,
    Discord,
    Overlay,
    Source,
}

/// <summary>
/// One channel of the mix. SourceId binds it to a source (a video's sound, a camera's mic);
/// DeviceId picks the capture device, null for the default one.
/// </summary>
public sealed class AudioChannel
{
    public string Id { get; set; } = "";
    public AudioKind Kind { get; set; }
    public string? SourceId { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>Fader level in dB, -60 to +12.</summary>
    public double VolumeDb { get; set; }
    public bool Muted { get; set; }
    /// <summary>Heard only while the game is in front.</summary>
    public bool GameOnly { get; set; }
    public AudioEffects? Effects { get; set; }
    /// <summary>
    /// The gate threshold older documents kept on the channel itself. Normalize carries it into a
    /// new mic's effects and clears it, so it is no longer written.
    /// </summary>
    [JsonPropertyName("gateDb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? OldGateDb { get; set; }
}

/// <summary>The effects chain of a channel, each stage on or off, and the gate's threshold.</summary>
public sealed class AudioEffects
{
    public bool Denoise { get; set; }
    public bool Gate { get; set; }
    public bool Eq { get; set; }
    public bool Compressor { get; set; }
    public bool Limiter { get; set; }
    /// <summary>The level in dB below which the gate closes, -80 to 0.</summary>
    public double GateDb { get; set; } = DefaultGateDb;

    const double DefaultGateDb = -40;

    /// <summary>Every stage off.</summary>
    public static AudioEffects Off() => new();

    /// <summary>
    /// What a channel of this kind starts with: a microphone gets the voice chain (noise
    /// removal, gate, compressor, limiter); every other kind starts with everything off.
    /// </summary>
    public static AudioEffects Default(AudioKind kind) => kind == AudioKind.Mic
        ? new AudioEffects { Denoise = true, Gate = true, Compressor = true, Limiter = true }
        : Off();

    /// <summary>
    /// A copy with the threshold in range: -80 to 0 dB, and a value that is no number becomes the
    /// default for the kind.
    /// </summary>
    public AudioEffects Normalized(AudioKind kind) => new()
    {
        Denoise = Denoise,
        Gate = Gate,
        Eq = Eq,
        Compressor = Compressor,
        Limiter = Limiter,
        GateDb = double.IsNaN(GateDb) ? Default(kind).GateDb : Math.Clamp(GateDb, -80, 0),
    };
}
