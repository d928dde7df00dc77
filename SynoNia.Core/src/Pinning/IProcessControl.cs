namespace SynoNia.Core.Pinning;

/// <summary>Reads and sets the CPU affinity of running processes.</summary>
public interface IProcessControl
{
    /// <summary>Every running process with this name (without ".exe", any case). A process whose
    /// affinity cannot be read comes back with mask 0 and the error.</summary>
    IReadOnlyList<ProcessAffinity> FindByName(string processName);

    /// <summary>Sets the process's affinity mask; false with the reason when it cannot.</summary>
    bool TrySetAffinity(int pid, ulong mask, out string? error);
}
