namespace SynoNia.Core.Studio;

/// <summary>A camera the engine can open, with the modes it reports.</summary>
public sealed record CameraInfo(string Id, string Name, List<CameraMode> Modes);

/// <summary>One mode of a camera: its size, frame rate and pixel format (for example "NV12" or "MJPG").</summary>
public sealed record CameraMode(int Width, int Height, int Fps, string Format);

/// <summary>
/// A setting a camera lets the user tune (brightness, focus, zoom…): its range, step and default,
/// and whether the camera can set it by itself. Saved values go into the source's settings as
/// "ctl.NAME".
/// </summary>
public sealed record CameraControlInfo(string Name, int Min, int Max, int Step, int Default, bool CanAuto);
