using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;
using SynoNia.Core.Streaming;

namespace SynoNia.Streaming;

/// <summary>
/// What the PC plays, captured (WASAPI loopback) and fed to FFmpeg through a named pipe as raw
/// samples. With <c>keepAppOut</c> this app's own sound (the voice room) is left out, through
/// Windows' process loopback that excludes this process and its children. Silence is written
/// while nothing plays, so the sound keeps time with the picture.
/// </summary>
internal sealed class SystemSound : IDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();
    private readonly System.Threading.Timer _silence;
    private readonly int _bytesPerSecond;
    private readonly int _blockAlign;
    private WasapiLoopbackCapture? _loopback;
    private AudioClient? _client;
    private volatile bool _ended;
    private long _written;

    public AudioInput Input { get; }
    public string DeviceName { get; }

    private SystemSound(WaveFormat format, string deviceName)
    {
        var name = "synonia-sound-" + Guid.NewGuid().ToString("N")[..10];
        _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _pipe.BeginWaitForConnection(r => { try { _pipe.EndWaitForConnection(r); _clock.Start(); } catch (Exception) { } }, null);
        _bytesPerSecond = format.AverageBytesPerSecond;
        _blockAlign = format.BlockAlign;
        Input = new AudioInput(@"\\.\pipe\" + name, format.SampleRate, format.Channels,
            format.BitsPerSample == 32 ? "f32le" : format.BitsPerSample == 24 ? "s24le" : "s16le");
        DeviceName = deviceName;
        _silence = new System.Threading.Timer(_ => FillSilence(), null, 20, 20);
    }

    public static SystemSound Start(bool keepAppOut)
    {
        using var devices = new MMDeviceEnumerator();
        var device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        if (keepAppOut)
        {
            var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            var sound = new SystemSound(format, device.FriendlyName + " (without this app)");
            sound.StartProcessLoopback(format);
            return sound;
        }
        var loopback = new WasapiLoopbackCapture(device);
        var all = new SystemSound(loopback.WaveFormat, device.FriendlyName) { _loopback = loopback };
        loopback.DataAvailable += (_, e) => all.Write(e.Buffer, e.BytesRecorded);
        loopback.StartRecording();
        return all;
    }

    private void Write(byte[] buffer, int count)
    {
        lock (_gate)
        {
            if (_ended || !_pipe.IsConnected || count == 0) return;
            try { _pipe.Write(buffer, 0, count); _written += count; }
            catch (IOException) { _ended = true; }
        }
    }

    /// <summary>Tops the pipe up with silence when the capture has fallen behind the clock by more than 50 ms.</summary>
    private void FillSilence()
    {
        if (!_clock.IsRunning) return;
        var due = (long)(_clock.Elapsed.TotalSeconds * _bytesPerSecond) / _blockAlign * _blockAlign;
        var missing = due - _written - _bytesPerSecond / 20;
        if (missing > 0) Write(new byte[missing], (int)missing);
    }

    // ---- process loopback: everything but this process tree ----

    private void StartProcessLoopback(WaveFormat format)
    {
        var handler = new Activation();
        var blob = new ActivationParams { ActivationType = 1, TargetProcessId = (uint)Environment.ProcessId, ProcessLoopbackMode = 1 };
        var blobPtr = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        var variantPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(blob, blobPtr, false);
            Marshal.StructureToPtr(new BlobVariant { Type = 65, Size = (uint)Marshal.SizeOf<ActivationParams>(), Data = blobPtr }, variantPtr, false);
            ActivateAudioInterfaceAsync(@"VAD\Process_Loopback", typeof(IAudioClient).GUID, variantPtr, handler, out _);
            if (!handler.Done.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Windows did not open the app-free sound capture.");
        }
        finally
        {
            Marshal.FreeHGlobal(variantPtr);
            Marshal.FreeHGlobal(blobPtr);
        }
        _client = new AudioClient((IAudioClient)handler.Done.Result);
        var ready = new AutoResetEvent(false);
        _client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
            2_000_000, 0, format, Guid.Empty);
        _client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
        var capture = _client.AudioCaptureClient;
        _client.Start();
        new Thread(() =>
        {
            var buffer = new byte[_bytesPerSecond];
            while (!_ended)
            {
                ready.WaitOne(100);
                int frames;
                while (!_ended && capture.GetNextPacketSize() > 0)
                {
                    var data = capture.GetBuffer(out frames, out var flags);
                    var bytes = Math.Min(frames * _blockAlign, buffer.Length);
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                    else Marshal.Copy(data, buffer, 0, bytes);
                    capture.ReleaseBuffer(frames);
                    Write(buffer, bytes);
                }
            }
            ready.Dispose();
        }) { IsBackground = true, Name = "system sound" }.Start();
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation operation);

    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams { public int ActivationType; public uint TargetProcessId; public int ProcessLoopbackMode; }

    /// <summary>A PROPVARIANT holding a blob (VT_BLOB).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobVariant { public ushort Type, Reserved1, Reserved2, Reserved3; public uint Size; public IntPtr Data; }

    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }

    private sealed class Activation : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        private readonly TaskCompletionSource<object> _done = new();
        public Task<object> Done => _done.Task;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            operation.GetActivateResult(out var result, out var client);
            if (result < 0) _done.TrySetException(Marshal.GetExceptionForHR(result)!);
            else _done.TrySetResult(client);
        }
    }

    public void Dispose()
    {
        _ended = true;
        _silence.Dispose();
        try { _loopback?.StopRecording(); } catch (Exception) { }
        _loopback?.Dispose();
        try { _client?.Stop(); } catch (Exception) { }
        _client?.Dispose();
        lock (_gate) _pipe.Dispose();
    }
}
