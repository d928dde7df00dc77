/*
 * TempDir gives each test its own folder under the system temp path, named with a fresh GUID, and
 * deletes it on Dispose.
 */
namespace SynoNia.Tests;

/// <summary>A fresh folder under the temp path, removed again when the test ends.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "synonia-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    /// <summary>
    /// File accepts nested relative names and creates their parent folders. It writes the text, "x"
    /// by default, and returns the full path.
    /// </summary>
    public string File(string name, string text = "x")
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so a file still in use cannot fail the test.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
