using System.Text.Json;

namespace SynoNia.Core.Storage;

/// <summary>
/// Documents kept as JSON files in a folder, one file per document.
///
/// Writes go to a temporary file and are moved over the document, so a
/// write that dies part-way cannot leave a half-written document behind.
/// </summary>
public sealed class FolderDocs : IDocs, IDisposable
{
    public FolderDocs(string folder, bool readOnly = false)
    {
        Folder = folder;
        ReadOnly = readOnly;
    }

    public string Folder { get; }

    /// <summary>When set, nothing is written, deleted or set aside.</summary>
    public bool ReadOnly { get; }

    public string PathOf(string name) => Path.Combine(Folder, DocNames.FileName(name));

    /// <summary>The whole document as it last stood on disk; null when nothing there.</summary>
    public string? Read(string name)
    {
        var path = PathOf(name);
        // A missing file and a locked one both read as null, so callers cannot tell them apart.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        // Locked while somebody is writing it or a program has it open: try again next time round.
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public DateTime? SavedUtc(string name)
        => File.Exists(PathOf(name)) ? File.GetLastWriteTimeUtc(PathOf(name)) : null;

    public void Write(string name, string json)
    {
        if (ReadOnly) return;
        Directory.CreateDirectory(Folder);
        var path = PathOf(name);
        // The temp name ends ".json.tmp", which LayoutMove deletes at the next start if this write
        // is cut short.
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        // The move replaces the document in one step; a reader sees either the old whole file or
        // the new one.
        File.Move(temp, path, overwrite: true);
    }

    public void Delete(string name)
    {
        if (!ReadOnly) File.Delete(PathOf(name));
    }

    /// <summary>
    /// Moves the document out of the way under a .bad ending, replacing an
    /// older one set aside before.
    /// </summary>
    public void SetAside(string name)
    {
        if (ReadOnly || !File.Exists(PathOf(name))) return;
        // Only one ".bad" copy is ever kept; each set-aside overwrites the last.
        File.Move(PathOf(name), PathOf(name) + ".bad", overwrite: true);
    }

    public void Dispose()
    {
        // Nothing to release: every operation is a whole-file read or write.
    }
}
