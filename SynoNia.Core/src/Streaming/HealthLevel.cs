namespace SynoNia.Core.Streaming;

/// <summary>
/// How a running stream is doing. Waiting is the level until the first grade, ten seconds in.
/// </summary>
public enum HealthLevel
{
    Waiting,
    Ok,
    Warning,
    Bad,
}
