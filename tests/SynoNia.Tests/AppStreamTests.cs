/*
 * Runs the streaming path against a shell script that poses as ffmpeg, and checks the stream
 * profile store. The live test writes the script, marks it executable and points the profile at it
 * with a file: server. It then waits on the engine's StateChanged event for Live before stopping.
 * The store test covers a round trip, a read-only store and a damaged document.
 */
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.Tests;

public class AppStreamTests
{
    /// <summary>Stands in for ffmpeg: answers the probe, then writes into the last argument, reports a
    /// frame and runs until it reads the "q" that stops it.</summary>
    private const string FakeFfmpeg = """
        #!/bin/sh
        if [ $# -eq 2 ]; then
          case "$2" in
            -version) echo "ffmpeg version 7.1-test" ;;
            -encoders) printf ' V..... libx264 H.264\n A..... aac AAC\n' ;;
            -muxers) echo ' E flv FLV' ;;
            -filters) echo ' ... ddagrab V->V' ;;
          esac
          exit 0
        fi
        for out; do :; done
        echo FLV > "$out"
        printf 'frame=1\nfps=60\nprogress=continue\n'
        head -c1 > /dev/null
        """;

    [Fact]
    public async Task GoLive_ToAFileServer_SendsUntilStopped()
    {
        using var dir = new TempDir();
        var ffmpeg = dir.File("tools/ffmpeg", FakeFfmpeg);
        // SetUnixFileMode makes the script runnable. The call is not supported on Windows, so this
        // test needs a Unix-like system.
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var output = Path.Combine(dir.Path, "out.flv");
        var s = AppJobTests.Build(dir);
        s.Stream.Profile.Server = "file:" + output;
        s.Stream.Profile.FfmpegPath = ffmpeg;
        var live = new TaskCompletionSource();
        // The test subscribes before going live so the Live change is not missed, and the task
        // completes on that change.
        s.Stream.Engine.StateChanged += state => { if (state == StreamState.Live) live.TrySetResult(); };

        await s.Stream.GoLiveAsync(new StreamSettings { Encoder = StreamEncoder.X264, Audio = false },
            new CaptureSource(0, "screen", 1920, 1080, Primary: true), "title", "game");
        // Live arrives through the event, so the wait for it is capped at ten seconds.
        await live.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A file: server counts as Destination.Site, and the FLV line shows the script wrote to
        // its last argument.
        Assert.Equal((Destination.Site, "FLV"), (s.Stream.LiveOn, File.ReadAllText(output).Trim()));

        // Stopping sends the q the script waits on, after which the engine is Stopped and a report
        // exists.
        await s.Stream.StopAsync();

        Assert.Equal(StreamState.Stopped, s.Stream.Engine.State);
        Assert.NotNull(s.Stream.LastReport);
    }

    [Fact]
    public void StreamStore_RoundTripsTheProfile_AndAProtectedStoreWritesNothing()
    {
        using var dir = new TempDir();
        var docs = new FolderDocs(dir.Path);
        new StreamStore(docs, readOnly: false).Save(new StreamProfile { Server = "file:/tmp/out.flv", TwitchLogin = "ana", TwitchEnhanced = true });
        // The read-only store's Save of an empty profile must leave the first save on disk.
        new StreamStore(docs, readOnly: true).Save(new StreamProfile());

        var back = new StreamStore(docs, readOnly: false).Load();

        Assert.Equal(("file:/tmp/out.flv", "ana", true), (back.Server, back.TwitchLogin, back.TwitchEnhanced));
        // A damaged document loads as a default profile rather than failing.
        docs.Write(DocNames.Stream, "{ broken");
        Assert.Equal(new StreamProfile().Server, new StreamStore(docs, readOnly: false).Load().Server);
    }
}
