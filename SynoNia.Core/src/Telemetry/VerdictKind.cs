namespace SynoNia.Core.Telemetry;

/// <summary>Which case <see cref="Verdict.From"/> found, in the order it checks them.</summary>
public enum VerdictKind
{
    NoGame,
    AllVCache,
    NothingToSteer,
    Pinned,
    NoTelemetry,
    NotForeground,
    OnVCache,
    OnOtherDie,
    Split,
}
