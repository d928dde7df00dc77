using SynoNia.Core.Streaming;

namespace SynoNia.Core.Studio;

// The other wire messages, host to engine and engine to host, beside StudioMessage in
// StudioModels.cs. Names are camelCase on the wire.

/// <summary>Host to engine: this app's pid and the pids of Talkie and Discord (0 = not running), whose sound the engine takes.</summary>
public sealed record AppMessage(int AppPid, int TalkiePid, int DiscordPid) : StudioMessage;

/// <summary>Host to engine: a channel event for the alerts and chat overlays.</summary>
public sealed record OverlayEventMessage(TwitchEvent Event) : StudioMessage;

/// <summary>
/// Engine to host: the preview is up. Texture names the shared texture (empty when there is
/// none); Denoise says whether the engine can remove noise from a microphone.
/// </summary>
public sealed record ReadyMessage(string Texture, int Width, int Height, bool Denoise) : StudioMessage;

/// <summary>
/// Engine to host, every second: the draw rate, the time a frame takes to draw, frames drawn and
/// repeated, audio gaps and dropped audio, and the per-stage breakdown as text.
/// </summary>
public sealed record StatsMessage(double Fps, double RenderMs, long Frames, long Repeated,
    long AudioGaps, long AudioDrops, string Breakdown = "") : StudioMessage;

/// <summary>Engine to host: something went wrong, in words for the status line.</summary>
public sealed record ErrorMessage(string Text) : StudioMessage;

/// <summary>Engine to host: the output asked for is ready; Encoded says the graphics card encodes it, else EncodeError says why not.</summary>
public sealed record OutputReadyMessage(bool Encoded, string? EncodeError = null) : StudioMessage;

/// <summary>
/// Engine to host: peak levels in dB by channel id, plus "id:in" for the level before effects and
/// "id:gr" for the gain reduction.
/// </summary>
public sealed record MetersMessage(Dictionary<string, double> PeakDb) : StudioMessage;

/// <summary>
/// Engine to host: a source's state ("running", "waiting" or "failed"), why in words (empty when
/// there is nothing to say), and its own size in pixels once known.
/// </summary>
public sealed record SourceStateMessage(string SourceId, string State, string Reason = "", int Width = 0, int Height = 0) : StudioMessage;

/// <summary>
/// Engine to host: something happened to a source: "ended", "badformat:FORMAT" or
/// "controls:JSON" (a list of CameraControlInfo).
/// </summary>
public sealed record SourceEventMessage(string SourceId, string Event) : StudioMessage;

/// <summary>Engine to host: the cameras it can open, answering listCameras.</summary>
public sealed record CamerasMessage(List<CameraInfo> Cameras) : StudioMessage;
