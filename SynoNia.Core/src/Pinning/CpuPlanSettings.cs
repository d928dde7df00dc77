namespace SynoNia.Core.Pinning;

/// <summary>Everything that redecides where the rest of Windows goes.</summary>
public sealed record CpuPlanSettings(
    MelvitraCores Melvitra = MelvitraCores.Automatic,
    ulong MelvitraCustomMask = 0,
    int BackgroundCores = 2);
