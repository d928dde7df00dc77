namespace SynoNia.Core.Pinning;

/// <summary>Where this app's own parts may run.</summary>
public enum MelvitraCores
{
    /// <summary>The background CPUs the plan works out.</summary>
    Automatic,
    /// <summary>Every core.</summary>
    All,
    /// <summary>The CPUs typed in the settings.</summary>
    Custom,
}
