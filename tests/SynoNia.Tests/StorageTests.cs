/*
 * Tests the storage layer against a real folder on disk. FolderDocs reads, writes and sets aside
 * named JSON documents. DataFolders decides which folder holds the data. DataFolderMove merges one
 * data folder into another, and LayoutMove relocates and clears files inside one data folder. Each
 * test builds its files through TempDir.File, runs the code, then checks the disk directly, so the
 * assertions describe the resulting file tree. Several tests run the operation a second time to
 * show it finds nothing left to do.
 */
using SynoNia.Core.Storage;

namespace SynoNia.Tests;

public class StorageTests
{
    [Fact]
    public void FolderDocs_WritesWholeDocuments_AndSetsBadOnesAside()
    {
        using var dir = new TempDir();
        var docs = new FolderDocs(Path.Combine(dir.Path, "data"));
        // A document that was never written reads as null.
        Assert.Null(docs.Read("settings"));

        docs.Write("settings", "{\"a\":1}");
        // The second write replaces the first, and afterwards the folder holds only settings.json,
        // so no temporary or backup file is left beside it.
        docs.Write("settings", "{\"a\":2}");
        Assert.Equal("{\"a\":2}", docs.Read("settings"));
        Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(docs.Folder).Select(Path.GetFileName));

        // SetAside keeps the content under the document's path plus ".bad" and makes Read give
        // null for that name.
        docs.SetAside("settings");
        Assert.Null(docs.Read("settings"));
        Assert.True(File.Exists(docs.PathOf("settings") + ".bad"));

        // A read-only instance on the same folder accepts Write and Delete without throwing, yet
        // Read still gives null afterwards, so nothing written through it reaches the disk.
        var readOnly = new FolderDocs(docs.Folder, readOnly: true);
        readOnly.Write("games", "[]");
        readOnly.Delete("games");
        Assert.Null(readOnly.Read("games"));
    }

    [Fact]
    public void DataFolders_ResolvePicksTheNewestFolderThatHoldsData()
    {
        using var dir = new TempDir();
        var root = dir.Path;
        // With none of the candidate folders present, Resolve falls back to New(root).
        Assert.Equal(DataFolders.New(root), DataFolders.Resolve(root));

        // Once only the Old folder exists, it wins.
        Directory.CreateDirectory(DataFolders.Old(root));
        Assert.Equal(DataFolders.Old(root), DataFolders.Resolve(root));

        // The second name counts only while it holds data and no program.
        dir.File("MELVITRA/VELLETOR/settings.json");
        Assert.Equal(DataFolders.Moved(root), DataFolders.Resolve(root));
        dir.File("MELVITRA/VELLETOR/" + DataFolders.ProgramExe);
        Assert.Equal(DataFolders.Old(root), DataFolders.Resolve(root));

        // As soon as the New folder exists, Legacy reports null and Resolve picks New, even though
        // the other folders still hold files.
        Directory.CreateDirectory(DataFolders.New(root));
        Assert.Null(DataFolders.Legacy(root));
        Assert.Equal(DataFolders.New(root), DataFolders.Resolve(root));
    }

    [Fact]
    public void DataFolderMove_MovesTheFolder_KeepingTheHelpersNewerFiles()
    {
        using var dir = new TempDir();
        // GetDirectoryName of the created file gives the folder. Both folders get a sensors.json,
        // stale in the old one and fresh in the new one, so the test can see which copy survives.
        var oldDir = Path.GetDirectoryName(dir.File("old/settings.json", "old"))!;
        dir.File("old/sensors.json", "stale");
        var newDir = Path.GetDirectoryName(dir.File("new/sensors.json", "fresh"))!;
        var linked = new List<(string, string)>();

        // The move gets a single-argument callback that always returns 0, a two-path callback
        // recorded into linked, a zero TimeSpan and a no-op callback.
        var result = DataFolderMove.Run(oldDir, newDir, _ => 0, (a, b) => linked.Add((a, b)), TimeSpan.Zero, _ => { });

        Assert.Equal(DataFolderMove.Outcome.Moved, result.What);
        Assert.False(Directory.Exists(oldDir));
        // settings.json carries the old content into the new folder, while sensors.json keeps the
        // new folder's fresh copy instead of being overwritten by the stale one.
        Assert.Equal("old", File.ReadAllText(Path.Combine(newDir, "settings.json")));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(newDir, "sensors.json")));
        // The two-path callback runs exactly once, with the old and new paths in that order.
        Assert.Equal((oldDir, newDir), Assert.Single(linked));
        // Only one directory remains under the temp root, so no aside folder is left behind.
        Assert.Single(Directory.GetDirectories(dir.Path));
        // With the old folder gone, a second run reports NothingToDo.
        Assert.Equal(DataFolderMove.Outcome.NothingToDo, DataFolderMove.Run(oldDir, newDir, _ => 0, (_, _) => { }, TimeSpan.Zero, _ => { }).What);
    }

    [Fact]
    public void DataFolderMove_SetsTheHelpersFolderAsideOnALaterTry_WhenTheFirstRenameFails()
    {
        using var dir = new TempDir();
        var oldDir = Path.GetDirectoryName(dir.File("old/settings.json", "old"))!;
        var newDir = Path.GetDirectoryName(dir.File("new/sensors.json", "fresh"))!;
        // The aside names of this second and the next are taken, so the first rename fails.
        var now = DateTime.Now;
        foreach (var at in new[] { now, now.AddSeconds(1) })
            dir.File("new.early-" + at.ToString("yyyyMMddHHmmss") + "/x");

        // Unlike the other moves, this one passes a five-second TimeSpan, and the outcome is still
        // Moved with both files in place.
        var result = DataFolderMove.Run(oldDir, newDir, _ => 0, (_, _) => { }, TimeSpan.FromSeconds(5), _ => { });

        Assert.Equal(DataFolderMove.Outcome.Moved, result.What);
        Assert.Equal("old", File.ReadAllText(Path.Combine(newDir, "settings.json")));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(newDir, "sensors.json")));
    }

    [Fact]
    public void DataFolderMove_RefusesWhenBothFoldersHoldData()
    {
        using var dir = new TempDir();
        var oldDir = Path.GetDirectoryName(dir.File("old/settings.json", "old"))!;
        var newDir = Path.GetDirectoryName(dir.File("new/games.json", "new"))!;
        var ended = 0;

        // The first callback increments ended, so ended staying 0 shows the refusal happens before
        // that callback is ever called.
        var result = DataFolderMove.Run(oldDir, newDir, _ => ++ended, (_, _) => { }, TimeSpan.Zero, _ => { });

        Assert.Equal(DataFolderMove.Outcome.Refused, result.What);
        Assert.Equal(0, ended);
        // Refusal leaves the old folder's file where it was and puts nothing into the new folder.
        Assert.True(File.Exists(Path.Combine(oldDir, "settings.json")));
        Assert.False(File.Exists(Path.Combine(newDir, "settings.json")));
    }

    [Fact]
    public void LayoutMove_MovesOldPlaces_AndClearsLeftovers()
    {
        using var dir = new TempDir();
        // DataLayout only supplies the expected target paths for the assertions.
        var layout = new DataLayout(dir.Path);
        dir.File("webview/state", "talkie");
        dir.File("art/1.jpg");
        Directory.CreateDirectory(Path.Combine(dir.Path, DataLayout.Moves.Art.To));
        dir.File("pinner.log", "log");
        dir.File("selftest.txt");
        // The target of Moves.Files[2] already holds "new", and the run must leave that content
        // unchanged.
        dir.File(DataLayout.Moves.Files[2].To, "new");
        dir.File("studio-overlays/a.html");
        dir.File("link-request.txt");
        dir.File("games.json.tmp");
        // Two setup files are placed in updates. With 1.2.0 passed to Run, only the 1.3.0 file is
        // left in layout.Updates.
        dir.File("updates/MELVITRA_HQ_Setup_1.2.0.exe");
        dir.File("updates/MELVITRA_HQ_Setup_1.3.0.exe");

        var result = LayoutMove.Run(dir.Path, new Version(1, 2, 0), null, _ => { });

        Assert.Equal("talkie", File.ReadAllText(Path.Combine(layout.TalkieBrowser, "state")));
        // The art folder's new place already exists, so the old one stays.
        Assert.True(Directory.Exists(Path.Combine(dir.Path, "art")));
        Assert.Equal("log", File.ReadAllText(Path.Combine(dir.Path, DataLayout.Moves.Log.To)));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir.Path, DataLayout.Moves.Files[2].To)));
        Assert.False(File.Exists(Path.Combine(dir.Path, "selftest.txt")));
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "studio-overlays")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "link-request.txt")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "games.json.tmp")));
        Assert.Equal(new[] { "MELVITRA_HQ_Setup_1.3.0.exe" }, Directory.GetFiles(layout.Updates).Select(Path.GetFileName));
        // The second run returns all zeros because nothing is left to move or clear.
        Assert.Equal(new LayoutMove.Result(3, 4, 0), result);
        Assert.Equal(new LayoutMove.Result(0, 0, 0), LayoutMove.Run(dir.Path, new Version(1, 2, 0), null, _ => { }));
    }
}
