// Stand-in for the studio engine, a renderer and encoder that can't be had here. It connects to
// the pipe the app names and speaks the app's protocol: it answers what the app waits for (ready,
// source states, cameras, output ready), sends stats and meters every second, and while an output
// runs feeds black frames (BGRA, 4 bytes a pixel) and silence (48 kHz, 2 channels, f32le) into its
// video and audio pipes. It renders nothing and sees no cameras.
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using SynoNia.Core.Studio;

namespace MelvitraStudio;

public static class Program
{
    /// <summary>Runs the engine until the app closes the pipe. Arguments: --pipe NAME [--no-camera] [--test-run].</summary>
    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--pipe");
        if (at < 0 || at + 1 >= args.Length)
        {
            Console.WriteLine("usage: --studio --pipe NAME [--no-camera] [--test-run]");
            return 2;
        }
        using var pipe = new NamedPipeClientStream(".", args[at + 1], PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(15000);
        using var engine = new Engine(pipe);
        engine.Run();
        return 0;
    }
}

/// <summary>One connection to the app: reads its messages and answers them.</summary>
sealed class Engine : IDisposable
{
    readonly StreamReader _in;
    readonly StreamWriter _out;
    readonly object _write = new();
    readonly Timer _tick;
    StudioCollection _collection = new();
    Output? _output;

    public Engine(Stream pipe)
    {
        _in = new StreamReader(pipe, new UTF8Encoding(false));
        _out = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        _tick = new Timer(_ => Tick(), null, 1000, 1000);
    }

    /// <summary>Reads lines until the pipe ends; lines it cannot read are skipped.</summary>
    public void Run()
    {
        try
        {
            string? line;
            while ((line = _in.ReadLine()) is not null)
            {
                switch (StudioWire.Decode(line))
                {
                    case PreviewMessage p:
                        // No shared texture: the app's stage shows nothing.
                        Send(new ReadyMessage("", p.Width, p.Height, Denoise: false));
                        break;
                    case LoadMessage l:
                        _collection = l.Collection;
                        foreach (var s in _collection.Sources)
                            Send(new SourceStateMessage(s.Id, "running", "",
                                s.GetInt("width", _collection.Canvas.Width), s.GetInt("height", _collection.Canvas.Height)));
                        break;
                    case SceneMessage s:
                        _collection.ProgramSceneId = s.SceneId;
                        break;
                    case ListCamerasMessage:
                        Send(new CamerasMessage([]));
                        break;
                    case OutputMessage o:
                        _output?.Dispose();
                        _output = null;
                        if (!o.Start) break;
                        _output = new Output(o);
                        Send(new OutputReadyMessage(false, o.Tracks is { Count: > 0 } ? "this engine does not encode" : null));
                        break;
                    case OverlayEventMessage e:
                        Console.Error.WriteLine("overlay event: " + e.Event.GetType().Name);
                        break;
                }
            }
        }
        catch (IOException)
        {
            // The app went away.
        }
    }

    /// <summary>Every second: what was drawn in that second, and every channel silent.</summary>
    void Tick()
    {
        var c = _collection;
        Send(new StatsMessage(c.Canvas.Fps, 0, c.Canvas.Fps, 0, 0, 0));
        var peaks = new Dictionary<string, double>();
        foreach (var a in c.Audio)
        {
            peaks[a.Id] = -60;
            peaks[a.Id + ":in"] = -60;
            peaks[a.Id + ":gr"] = 0;
        }
        Send(new MetersMessage(peaks));
    }

    void Send(StudioMessage m)
    {
        try
        {
            lock (_write) _out.WriteLine(StudioWire.Encode(m));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _tick.Dispose();
        _output?.Dispose();
    }
}

/// <summary>The stream's feed: a pipe server each for the picture and the sound, written at their rate once read.</summary>
sealed class Output : IDisposable
{
    readonly CancellationTokenSource _stop = new();

    public Output(OutputMessage o)
    {
        // Both servers exist before the app hears the output is ready.
        _ = Feed(PipeName(o.VideoPipe), new byte[o.Width * o.Height * 4], Math.Max(1, o.Fps), _stop.Token);
        _ = Feed(PipeName(o.AudioPipe), new byte[480 * 2 * sizeof(float)], 100, _stop.Token);
    }

    static string PipeName(string path) => path.StartsWith(@"\\.\pipe\") ? path[@"\\.\pipe\".Length..] : path;

    static async Task Feed(string name, byte[] chunk, int perSecond, CancellationToken stop)
    {
        try
        {
            await using var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop);
            long next = Stopwatch.GetTimestamp();
            while (true)
            {
                await pipe.WriteAsync(chunk, stop);
                next += Stopwatch.Frequency / perSecond;
                var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), next);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, stop);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
        }
    }

    public void Dispose() => _stop.Cancel();
}
