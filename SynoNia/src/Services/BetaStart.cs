using System.IO;
using System.Windows;
using SynoNia.Core.Storage;
using SynoNia.Storage;

namespace SynoNia.Services;

/// <summary>
/// The beta's first launch: offer to start with MELVITRA HQ's settings instead of empty. One
/// question only. The copy goes into the beta's own store, MELVITRA HQ keeps its settings, and the
/// two diverge from there.
/// </summary>
public static class BetaStart
{
    /// <summary>
    /// File in the data folder whose presence means the question was already asked.
    /// </summary>
    private const string AskedMarker = "beta-copy-asked";

    public static void OfferCopy(string dataDir, Window? splash, Action<string> log)
    {
        try
        {
            var store = new DataLayout(dataDir).Database;
            var marker = Path.Combine(dataDir, AskedMarker);
            // Asks only once, and never once the beta has a database of its own.
            if (File.Exists(marker) || File.Exists(store)) return;
            // The marker is written before any check or dialog, so a crash or a No still counts as
            // asked.
            File.WriteAllText(marker, DateTime.Now.ToString("s"));

            // Without this database there is nothing of MELVITRA HQ to carry over.
            var source = Path.Combine(DataFolders.LocalAppData, "MELVITRA", "VELLETORSettings", "VELLETOR.db");
            if (!File.Exists(source)) { log("beta: no MELVITRA HQ settings to copy, the beta starts fresh"); return; }

            // The splash is hidden so the question is not covered, then shown again.
            splash?.Hide();
            var choice = MessageBox.Show(
                "Start the beta with a copy of your MELVITRA HQ settings?\n\n" +
                "Your games, stream destinations and keys and your studio scenes are copied " +
                "into the beta. MELVITRA HQ itself is not changed, and from now on the two keep " +
                "their settings apart.\n\n" +
                "TALKIE, Discord and Twitch ask you to sign in once in the beta (a Twitch " +
                "sign-in cannot be shared: MELVITRA HQ would lose its own).",
                "MELVITRA HQ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            splash?.Show();

            // Anything but Yes, including closing the dialog, leaves the beta empty.
            if (choice != MessageBoxResult.Yes) { log("beta: starts fresh (no copy of MELVITRA HQ's settings wanted)"); return; }
            // Copies into the beta's own store; the source database is only read.
            BetaCopy.CopyDatabase(source, store);
            log("beta: started with a copy of MELVITRA HQ's settings");
        }
        catch (Exception ex) { log("beta: the settings could not be copied, the beta starts fresh: " + ex.Message); }
    }
}
