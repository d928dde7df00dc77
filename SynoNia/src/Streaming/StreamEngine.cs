using System.Diagnostics;
using System.Globalization;
using System.IO;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

public enum StreamState { Stopped, Starting, Live, Stopping, Failed }

/// <summary>
/// Runs one stream: FFmpeg as a child process with the command line <see cref="FfmpegCommand"/>
/// builds, the system sound fed to it through a pipe, its progress turned into
/// <see cref="StreamStats"/>. Live on the first progress with frames; stopped with "q".
/// </summary>
public sealed class StreamEngine : IDisposable
{
    private readonly object _gate = new();
    private Process? _process;
    private Task? _run;
    private SystemSound? _sound;
    private bool _stopAsked;

    public event Action<string>? Log;
    public event Action<StreamState>? StateChanged;
    public event Action<StreamStats>? Stats;

    public StreamState State { get; private set; }
    public bool IsBusy => State is StreamState.Starting or StreamState.Live or StreamState.Stopping;
    /// <summary>What the running (or last) stream was started with.</summary>
    public StreamSettings? Settings { get; private set; }
    /// <summary>Video and sound together, in kb/s; every rung for Enhanced Broadcasting.</summary>
    public int TotalKbps { get; private set; }
    public bool FromStudio { get; private set; }
    public DateTimeOffset? LiveSince { get; private set; }
    public int? FfmpegPid { get; private set; }
    /// <summary>Where the sound comes from, null when none is sent.</summary>
    public string? AudioDevice { get; private set; }
    /// <summary>FFmpeg's last error line.</summary>
    public string? Error { get; private set; }
    /// <summary>True when the encoder failed to open before anything went out.</summary>
    public bool EncoderNeverOpened { get; private set; }

    public void Start(string ffmpegPath, StreamSettings settings, CaptureSource source, IngestTarget target, ulong allCpusMask)
    {
        lock (_gate)
        {
            if (IsBusy) throw new InvalidOperationException("A stream is already running.");
            Settings = settings;
            TotalKbps = FfmpegCommand.TotalKbps(settings, target);
            FromStudio = source.IsStudio;
            LiveSince = null;
            Error = null;
            EncoderNeverOpened = false;
            _stopAsked = false;
            AudioDevice = null;
        }
        SetState(StreamState.Starting);

        AudioInput? audio = null;
        try
        {
            if (source.StudioAudio is { } studio) { audio = studio; AudioDevice = "the studio's mixer"; }
            else if (settings.Audio)
            {
                _sound = SystemSound.Start(settings.KeepAppSoundOut);
                audio = _sound.Input;
                AudioDevice = _sound.DeviceName;
            }
        }
        catch (Exception e)
        {
            Log?.Invoke("no system sound: " + e.Message);
        }

        var args = FfmpegCommand.Build(settings, source, target, audio);
        var secrets = new[] { target.Secret }.Concat(target.Enhanced?.Endpoints.Select(e => e.Authentication ?? "") ?? [])
            .Where(s => s.Length >= 4).ToList();
        string Scrub(string text) => secrets.Aggregate(text, (t, s) => t.Replace(s, "***", StringComparison.Ordinal));
        Log?.Invoke("ffmpeg " + Scrub(string.Join(' ', args.Select(a => a.Contains(' ') || a.Contains(';') ? $"\"{a}\"" : a))));

        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        Process process;
        try { process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg did not start."); }
        catch (Exception e)
        {
            Error = e.Message;
            EndSound();
            SetState(StreamState.Failed);
            return;
        }
        // x264 runs on the cores picked for it; the GPU encoders keep the whole machine.
        var mask = settings.Encoder == StreamEncoder.X264 && settings.CpuMask != 0 ? settings.CpuMask : allCpusMask;
        try { if (mask != 0) process.ProcessorAffinity = (nint)(long)mask; }
        catch (Exception e) { Log?.Invoke("affinity not set: " + e.Message); }

        lock (_gate)
        {
            _process = process;
            FfmpegPid = process.Id;
            _run = RunAsync(process, Scrub);
        }
    }

    private async Task RunAsync(Process process, Func<string, string> scrub)
    {
        var errors = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync() is { } line)
            {
                if (line.Length == 0) continue;
                Log?.Invoke("ffmpeg: " + scrub(line));
                if (line.Contains("rror", StringComparison.Ordinal) || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Could not", StringComparison.Ordinal) || line.Contains("Invalid", StringComparison.Ordinal))
                    Error = scrub(line.Trim());
                if (State != StreamState.Live && OpensNoEncoder(line)) EncoderNeverOpened = true;
            }
        });

        var block = new Dictionary<string, string>();
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            block[key] = line[(eq + 1)..].Trim();
            if (key != "progress") continue;
            OnProgress(block);
            block.Clear();
        }
        await process.WaitForExitAsync();
        await errors;

        EndSound();
        var failed = !_stopAsked && process.ExitCode != 0;
        if (failed) Log?.Invoke($"FFmpeg ended with {process.ExitCode}" + (Error is null ? "" : ": " + Error));
        lock (_gate)
        {
            _process = null;
            FfmpegPid = null;
            LiveSince = null;
        }
        process.Dispose();
        SetState(failed ? StreamState.Failed : StreamState.Stopped);
    }

    private void OnProgress(Dictionary<string, string> block)
    {
        double Number(string key, string unit = "")
            => block.TryGetValue(key, out var v) && double.TryParse(unit.Length > 0 ? v.Replace(unit, "") : v,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var stats = new StreamStats(Number("fps"), Number("bitrate", "kbits/s"), (long)Number("drop_frames"), Number("speed", "x"));
        if (State == StreamState.Starting && Number("frame") > 0)
        {
            LiveSince = DateTimeOffset.Now;
            SetState(StreamState.Live);
        }
        Stats?.Invoke(stats);
    }

    /// <summary>FFmpeg's ways of saying the encoder could not be opened.</summary>
    private static bool OpensNoEncoder(string line) =>
        line.Contains("Error while opening encoder", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Could not open encoder", StringComparison.OrdinalIgnoreCase)
        || line.Contains("OpenEncodeSessionEx failed", StringComparison.OrdinalIgnoreCase)
        || line.Contains("No capable devices found", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Cannot load nvcuda", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Unknown encoder", StringComparison.OrdinalIgnoreCase);

    /// <summary>Asks FFmpeg to finish ("q"), and ends it after five seconds if it has not.</summary>
    public async Task StopAsync()
    {
        Process? process;
        Task? run;
        lock (_gate)
        {
            process = _process;
            run = _run;
            if (process is null) return;
            _stopAsked = true;
        }
        SetState(StreamState.Stopping);
        try
        {
            await process.StandardInput.WriteAsync('q');
            await process.StandardInput.FlushAsync();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException) { }
        if (run is not null && await Task.WhenAny(run, Task.Delay(5000)) != run)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await run;
        }
    }

    private void EndSound()
    {
        _sound?.Dispose();
        _sound = null;
    }

    private void SetState(StreamState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    public void Dispose()
    {
        Process? process;
        lock (_gate)
        {
            process = _process;
            _stopAsked = true;
        }
        try { process?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        EndSound();
    }
}
