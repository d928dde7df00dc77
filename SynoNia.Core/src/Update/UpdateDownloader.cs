using System.Security.Cryptography;

namespace SynoNia.Core.Update;

/// <summary>
/// Downloads an update package into a temporary file beside the target and moves it into place
/// only once its size and SHA-256 match the manifest; a mismatch leaves nothing behind.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;

    public UpdateDownloader(HttpClient http) => _http = http;

    /// <param name="size">The expected length in bytes; 0 or less when the manifest gives none.</param>
    /// <param name="sha256">The expected hash as hex; a file is never accepted without one.</param>
    /// <param name="progress">0 to 1 while the bytes arrive.</param>
    public async Task DownloadAsync(string url, string target, long size, string sha256,
        IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        var temp = target + ".part";
        try
        {
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = size > 0 ? size : response.Content.Headers.ContentLength ?? 0;
                await using var from = await response.Content.ReadAsStreamAsync(ct);
                await using var to = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await from.ReadAsync(buffer, ct)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
                }
            }
            if (!VerifyFile(temp, size, sha256))
                throw new InvalidDataException("the download does not match the manifest (size or SHA-256)");
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // A refused, failed or cancelled download leaves no part file behind.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>True when the file exists, has the expected length (when one is given) and the expected SHA-256.</summary>
    public static bool VerifyFile(string path, long size, string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256) || !File.Exists(path)) return false;
        if (size > 0 && new FileInfo(path).Length != size) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
