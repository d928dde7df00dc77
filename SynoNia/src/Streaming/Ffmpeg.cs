using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using SynoNia.Core.Storage;
using SynoNia.Core.Update;

namespace SynoNia.Streaming;

/// <summary>What an FFmpeg can do for streaming, as its encoder, muxer and filter lists say.</summary>
public sealed record FfmpegInfo(string Path, string Version, bool Flv, bool Whip, bool Nvenc, bool Amf, bool Hevc, bool Av1,
    bool WindowCapture, bool ScreenCapture, bool H264, bool Aac)
{
    /// <summary>It can grab the screen, make H.264 and AAC, and send them somewhere.</summary>
    public bool CanStream => ScreenCapture && H264 && Aac && (Flv || Whip);

    public string Summary => !CanStream
        ? $"FFmpeg {Version} cannot stream: it lacks {string.Join(", ", new[] { ScreenCapture ? "" : "screen capture (ddagrab)", H264 ? "" : "an H.264 encoder", Aac ? "" : "AAC", Flv || Whip ? "" : "FLV and WHIP" }.Where(x => x.Length > 0))}"
        : $"FFmpeg {Version} · " + string.Join(", ", new[] { Nvenc ? "NVENC" : "", Amf ? "AMF" : "", Hevc ? "HEVC" : "", Av1 ? "AV1" : "",
            Whip ? "WHIP" : "", WindowCapture ? "window capture" : "" }.Where(x => x.Length > 0).DefaultIfEmpty("x264 only"));
}

/// <summary>Finds FFmpeg, checks what it can do, and installs the app's own copy.</summary>
public static class FfmpegLocator
{
    /// <summary>The FFmpeg to use: the one the profile names, the app's own copy, then the one on PATH; null when none.</summary>
    public static string? Find(string dataDir, string profilePath)
    {
        if (profilePath.Length > 0 && File.Exists(profilePath)) return profilePath;
        var own = new DataLayout(dataDir).Ffmpeg;
        if (Directory.Exists(own) && Directory.EnumerateFiles(own, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault() is { } mine)
            return mine;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim('"'), "ffmpeg.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>Asks FFmpeg for its version, encoders, muxers and filters; null when it does not run.</summary>
    public static async Task<FfmpegInfo?> ProbeAsync(string path)
    {
        try
        {
            var version = (await RunAsync(path, "-version")).Split(' ', '\n').Skip(2).FirstOrDefault() ?? "?";
            var encoders = await RunAsync(path, "-encoders");
            var muxers = await RunAsync(path, "-muxers");
            var filters = await RunAsync(path, "-filters");
            bool Has(string list, string name) => list.Split('\n').Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) == name);
            return new FfmpegInfo(path, version,
                Flv: Has(muxers, "flv"), Whip: Has(muxers, "whip"),
                Nvenc: Has(encoders, "h264_nvenc"), Amf: Has(encoders, "h264_amf"),
                Hevc: Has(encoders, "hevc_nvenc") || Has(encoders, "hevc_amf"),
                Av1: Has(encoders, "av1_nvenc") || Has(encoders, "av1_amf"),
                WindowCapture: Has(filters, "gfxcapture"), ScreenCapture: Has(filters, "ddagrab"),
                H264: Has(encoders, "libx264") || Has(encoders, "h264_nvenc") || Has(encoders, "h264_amf"),
                Aac: Has(encoders, "aac"));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the manifest (version, url, sha256, size), downloads the archive it names, checks
    /// its SHA-256 and unpacks it into the data folder's FFmpeg folder, replacing what was there.
    /// Progress goes from 0 to 1.
    /// </summary>
    public static async Task InstallAsync(HttpClient http, string manifestUrl, string dataDir, IProgress<double> progress)
    {
        var manifest = UpdateManifest.Parse(await http.GetStringAsync(manifestUrl))
            ?? throw new InvalidOperationException("The FFmpeg manifest could not be read.");
        var archive = Path.Combine(Path.GetTempPath(), "ffmpeg-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = manifest.Size > 0 ? manifest.Size : response.Content.Headers.ContentLength ?? 0;
                await using var from = await response.Content.ReadAsStreamAsync();
                await using var to = File.Create(archive);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await from.ReadAsync(buffer)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) progress.Report(Math.Min(1, (double)done / total));
                }
            }
            await using (var check = File.OpenRead(archive))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The FFmpeg download is damaged (its checksum does not match).");
            var folder = new DataLayout(dataDir).Ffmpeg;
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            ZipFile.ExtractToDirectory(archive, folder);
            progress.Report(1);
        }
        finally
        {
            try { File.Delete(archive); } catch (IOException) { }
        }
    }

    private static async Task<string> RunAsync(string exe, string arg)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add(arg);
        using var run = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg did not start.");
        var error = run.StandardError.ReadToEndAsync();
        var output = await run.StandardOutput.ReadToEndAsync();
        await run.WaitForExitAsync();
        await error;
        return output;
    }
}
