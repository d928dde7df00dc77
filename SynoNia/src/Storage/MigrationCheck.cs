using System.IO;
using SynoNia.Core.Storage;
using SynoNia.Services;

namespace SynoNia.Storage;

/// <summary>
/// The migration proof behind --migrate-test: runs LayoutMove on a copy of a data folder and
/// reports what the move lost or left. A document that changed, content that did not arrive whole
/// at its new place, an old place left behind and a second run that still finds work each count
/// as a problem.
/// </summary>
public static class MigrationCheck
{
    public static IReadOnlyList<string> Run(string folder, Version current, Action<string> say)
    {
        var problems = new List<string>();
        void Problem(string text)
        {
            problems.Add(text);
            say("migrate-test: PROBLEM " + text);
        }
        if (!Directory.Exists(folder))
        {
            Problem("there is no folder at " + folder);
            return problems;
        }

        var docs = new FolderDocs(folder, readOnly: true);
        var before = DocNames.All.ToDictionary(n => n, docs.Read);
        // Only a move whose new place is still free carries content; where both exist the old
        // place stays (a folder) or is dropped (a file) by design.
        var expected = DataLayout.Moves.Folders.Concat(DataLayout.Moves.Files)
            .Where(m => Exists(Path.Combine(folder, m.From)) && !Exists(Path.Combine(folder, m.To)))
            .Select(m => (m.From, m.To, Held: Measure(Path.Combine(folder, m.From))))
            .ToList();

        LayoutMove.Run(folder, current, LeftoverBrowsers.End, say);

        foreach (var name in DocNames.All)
            if (docs.Read(name) != before[name]) Problem(DocNames.FileName(name) + " changed");
        foreach (var (from, to, held) in expected)
        {
            var now = Measure(Path.Combine(folder, to));
            if (Exists(Path.Combine(folder, from))) Problem(from + " is still there; it belongs at " + to);
            else if (now != held)
                Problem($"{to} holds {now.Files} file(s), {now.Bytes} bytes; {from} held {held.Files}, {held.Bytes}");
        }
        var again = LayoutMove.Run(folder, current, LeftoverBrowsers.End, say);
        if (again.Moved + again.Removed + again.Waiting > 0)
            Problem($"a second run still found work ({again.Moved} moved, {again.Removed} removed, {again.Waiting} waiting)");

        say(problems.Count == 0
            ? $"migrate-test: passed ({expected.Count} move(s) checked, documents unchanged)"
            : $"migrate-test: {problems.Count} problem(s)");
        return problems;
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>How many files a place holds and their bytes together; a file counts as one.</summary>
    private static (int Files, long Bytes) Measure(string path)
    {
        if (File.Exists(path)) return (1, new FileInfo(path).Length);
        if (!Directory.Exists(path)) return (0, 0);
        var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
        return (files.Length, files.Sum(f => new FileInfo(f).Length));
    }
}
