namespace SynoNia.Core.Storage;

/// <summary>
/// The program's one log file (DataLayout.LogFile). Lines are stamped and appended from any
/// thread; once the file reaches its size it is moved to "&lt;file&gt;.1", replacing the older
/// one, and a fresh file begins. Writing a log line never throws.
/// </summary>
public sealed class FileLogger
{
    private readonly object _gate = new();
    private readonly long _maxBytes;

    public FileLogger(string path, long maxBytes)
    {
        FilePath = path;
        _maxBytes = maxBytes;
    }

    public string FilePath { get; }

    public void Log(string line)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length >= _maxBytes)
                    File.Move(FilePath, FilePath + ".1", overwrite: true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked or read-only log loses the line; the program goes on.
            }
        }
    }

    /// <summary>The last <paramref name="count"/> lines of the current file, oldest first.</summary>
    public IReadOnlyList<string> Tail(int count)
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return [];
                using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                var lines = new Queue<string>();
                while (reader.ReadLine() is { } l)
                {
                    lines.Enqueue(l);
                    if (lines.Count > count) lines.Dequeue();
                }
                return lines.ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        }
    }
}
