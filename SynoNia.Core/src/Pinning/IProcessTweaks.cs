namespace SynoNia.Core.Pinning;

/// <summary>One process of the session: its exe name (with ".exe"), its start time (which tells a
/// reused pid apart), its affinity and the system's, and whether both could be read.</summary>
public sealed record RunningProcess(int Pid, string Name, long Started, ulong Mask, ulong SystemMask, bool Usable);

/// <summary>Lists the session's processes and moves or throttles one, known by pid and start time.</summary>
public interface IProcessTweaks
{
    IReadOnlyList<RunningProcess> List();

    /// <summary>Sets the process's CPUs; false when it is gone or refuses.</summary>
    bool SetCpus(int pid, long started, ulong mask);

    /// <summary>The process's CPUs now; 0 when it cannot be read or is no longer the same process.</summary>
    ulong CpusOf(int pid, long started);

    /// <summary>Turns Efficiency mode on or off for the process.</summary>
    bool SetQuiet(int pid, long started, bool quiet);
}
