namespace SynoNia.Core.Streaming;

/// <summary>
/// How a running stream is doing. Waiting is the level until the first grade, ten seconds in.
/// Measuring and Good are other names for Waiting and Ok.
/// </summary>
public enum HealthLevel
{
    Waiting,
    Measuring = Waiting,
    Ok,
    Good = Ok,
    Warning,
    Bad,
}
