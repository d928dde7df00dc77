/*
 * Brings an installation up to date after the program's move to a new location, off the calling
 * thread. RunInBackground starts a background STA thread that runs Run and logs any exception
 * instead of throwing it. Run first points shortcuts aimed at an old program path at the current
 * executable. It then deletes leftover files and folders in the data and old program locations.
 * Each step swallows or logs its own errors, so one failure does not stop the steps after it.
 */
using System.IO;

namespace SynoNia.Services;

internal static class ShortcutRepair
{
    /// <summary>
    /// Each shortcut target is checked for these endings, ignoring case, so a target ending in
    /// "\Local\Programs\SynoNia\SynoNia.exe" matches the first entry.
    /// </summary>
    private static readonly string[] OldExeEnds = [
        @"\Programs\SynoNia\SynoNia.exe",
        @"\Programs\MELVITRA HQ\SynoNia.exe",
    ];

    /// <summary>
    /// Returns at once. As a background thread, the work does not keep the process alive when it
    /// exits.
    /// </summary>
    public static void RunInBackground(AppServices s)
    {
        if (App.IsSnapshot || Environment.ProcessPath is not { } exe) return;
        var thread = new System.Threading.Thread(() =>
        {
            try { Run(s, exe); }
            catch (Exception e) { s.Log.Log("shortcuts: " + e.Message); }
        }) { IsBackground = true, Name = "shortcut repair" };
        // The apartment state must be set before Start. The WScript.Shell COM object in Run is
        // created on this STA thread.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
    }

    private static void Run(AppServices s, string exe)
    {
        var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string[] folders = [
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"),
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\StartMenu"),
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        ];
        var fixedCount = 0;
        // When the ProgID is not registered, shell stays null and the shortcut pass is skipped,
        // but the leftover cleanup below still runs.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        dynamic? shell = type is null ? null : Activator.CreateInstance(type);
        if (shell is not null)
        {
            foreach (var folder in folders.Where(Directory.Exists))
            {
                List<string> links;
                try
                {
                    // ToList runs inside the try, so an enumeration error skips only this folder.
                    // Depth 2 reaches shortcuts two folders below, such as grouped Start menu
                    // entries.
                    links = Directory.EnumerateFiles(folder, "*.lnk", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        MaxRecursionDepth = 2,
                        IgnoreInaccessible = true,
                    }).ToList();
                }
                catch { continue; }
                foreach (var link in links)
                {
                    try
                    {
                        dynamic sc = shell.CreateShortcut(link);
                        // A null target becomes empty, which matches no ending and is skipped.
                        string target = (string)(sc.TargetPath ?? "");
                        if (!OldExeEnds.Any(end => target.EndsWith(end, StringComparison.OrdinalIgnoreCase))) continue;
                        sc.TargetPath = exe;
                        sc.WorkingDirectory = Path.GetDirectoryName(exe);
                        // ",0" selects the first icon resource in the executable.
                        sc.IconLocation = exe + ",0";
                        sc.Save();
                        fixedCount++;
                    }
                    catch { /* an open or locked shortcut - the next start gets it */ }
                }
            }
        }
        if (fixedCount > 0)
            s.Log.Log($"shortcuts: {fixedCount} shortcut(s) to the old program renewed (taskbar pins show the new icon after the next sign-in)");

        foreach (var leftover in new[] { "PawnIO_setup.exe", "LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt.tmp" })
        {
            var path = Path.Combine(s.DataDir, leftover);
            try { if (File.Exists(path)) { File.Delete(path); s.Log.Log("leftover removed: " + leftover); } }
            catch { }
        }
        try
        {
            var oldUpdates = Path.Combine(Path.GetDirectoryName(exe)!, "updates");
            var newUpdates = Path.Combine(s.DataDir, "updates");
            // Full paths are compared so the folder is not deleted when it is the same folder as
            // the current data location's updates.
            if (Directory.Exists(oldUpdates) &&
                !Path.GetFullPath(oldUpdates).Equals(Path.GetFullPath(newUpdates), StringComparison.OrdinalIgnoreCase))
            { Directory.Delete(oldUpdates, true); s.Log.Log("leftover removed: the old updates folder next to the program"); }

            var oldData = Core.Storage.DataFolders.Old(Core.Storage.DataFolders.LocalAppData);
            // The folder is removed only when it is a real folder rather than a link, holds no
            // data, and has no entry besides "updates". An empty folder also passes, because All
            // is true on no entries.
            if (Directory.Exists(oldData) && !Core.Storage.DataFolders.IsLink(oldData) &&
                !Core.Storage.DataFolders.HoldsData(oldData) &&
                Directory.EnumerateFileSystemEntries(oldData).All(e => Path.GetFileName(e).Equals("updates", StringComparison.OrdinalIgnoreCase)))
            { Directory.Delete(oldData, true); s.Log.Log("leftover removed: " + oldData); }

            foreach (var versionFolder in new[] { "SynoNia", "MELVITRA HQ" })
            {
            var emptied = Path.Combine(Core.Storage.DataFolders.LocalAppData, "Programs", versionFolder);
            // A non-recursive Delete, reached only for folders that are empty and not links.
            if (Directory.Exists(emptied) && !Core.Storage.DataFolders.IsLink(emptied)
                && !Directory.EnumerateFileSystemEntries(emptied).Any())
            { Directory.Delete(emptied); s.Log.Log("leftover removed: the empty old program folder " + emptied); }
            }
        }
        catch (Exception e) { s.Log.Log("leftovers: " + e.Message); }

        var oldSetup = new SynoNia.Core.Storage.DataLayout(s.DataDir).HelperSetup;
        // The helper setup folder is deleted only once SensorHelper reports the helper up to date,
        // and errors are ignored.
        try { if (Directory.Exists(oldSetup) && SensorHelper.IsUpToDate()) Directory.Delete(oldSetup, true); }
        catch { }
    }
}
