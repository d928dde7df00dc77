using System.Diagnostics;

namespace SynoNia.Services;

/// <summary>
/// A timing mark for the start-up audit - the moment a thing is ready, as seconds after the process started, and nothing more.
/// </summary>
/// <remarks>
/// It writes one line to the log the first time a mark is reached, and none for marks later than two minutes after
/// the start. This changes nothing about when anything happens.
/// </remarks>
internal static class StartupClock
{
    /// <summary>
    /// Marks are measured from the process start time, so time spent before this class loads still
    /// counts.
    /// </summary>
    private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;
    private static readonly HashSet<string> Seen = [];

    public static void Mark(string what)
    {
        if (App.IsSnapshot || App.Services is not { } s) return;
        var t = (DateTime.Now - Started).TotalSeconds;
        if (t > 120) return; // a mark that late is not start-up any more

        // The lock guards the set against marks from several threads, and a repeated mark writes
        // nothing.
        lock (Seen) { if (!Seen.Add(what)) return; }
        s.Log.Log($"start-up: {what} after {t:0.00} s");
    }
}
