using System.IO;

namespace SynoNia.Storage;

/// <summary>Copies another program's database into this one's place without disturbing it.</summary>
public static class BetaCopy
{
    /// <summary>
    /// Reads the source while its owner may still have it open (FileShare.ReadWrite), writes a
    /// temporary file beside the target and moves it over the target in one step, so a copy cut
    /// short never stands as the database.
    /// </summary>
    public static void CopyDatabase(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var temp = target + ".copying";
        try
        {
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                from.CopyTo(to);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
