/*
 * Reads the saved Twitch sign-in from local storage and exchanges it for a stream key. It then
 * posts a description of this PC and a wished resolution to Twitch's ingest configuration
 * endpoint, which answers with the video and audio tracks to send. Probe and BandwidthTest share
 * that path, and each collects its reported lines into a list that its finally block writes to a
 * report file, even after a failure. SelfTest needs no account: it feeds a fixed five-track answer
 * through the same FFmpeg argument builder into a temporary file, then uses ffprobe through Run to
 * check codecs, sizes and keyframe times. Probe and BandwidthTest return 0 on success, 1 on
 * failure, 2 when Twitch is not connected and 3 when the sign-in has expired.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SynoNia.Core;
using SynoNia.Core.Storage;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;
using SynoNia.Streaming.Twitch;
using SynoNia.Win32;
using static SynoNia.Core.Streaming.TwitchEnhanced;

namespace SynoNia.Services;

/// <summary>
/// Talks to Twitch's Enhanced Broadcasting ingest: asks which tracks to send, checks the
/// multi-track FFmpeg pipeline locally and runs a bandwidth test.
/// </summary>
public static class TwitchEnhancedClient
{
    /// <summary>The codecs the request offers Twitch.</summary>
    public static readonly string[] Codecs = ["h264", "h265"];

    /// <summary>
    /// Asks Twitch for its tracks at 1440p60 and 1080p60 and writes what was said to
    /// <paramref name="outFile"/>: 0 when done, 1 on failure, 2 when Twitch is not connected,
    /// 3 when the sign-in needs a refresh.
    /// </summary>
    public static int Probe(string outFile, Action<string> say)
    {
        // Every line goes into the list, and Say also passes it to the caller; the censored answer
        // further down is added to the list only, so the report file holds more than the live
        // output.
        var lines = new List<string>();
        void Say(string s) { lines.Add(s); say(s); }
        try
        {
            // The folder store and the profile are both opened read-only, so probing never changes
            // saved settings.
            using var store = new FolderDocs(DataFolders.Resolve(), readOnly: true);
            var profile = new StreamStore(store, readOnly: true).Load();
            // An empty unprotected string means no tokens were saved, and it leads to the
            // not-connected result without any attempt to deserialize.
            var tokenJson = StreamStore.Unprotect(profile.TwitchEnc);
            var tokens = tokenJson.Length > 0 ? JsonSerializer.Deserialize<TwitchTokens>(tokenJson) : null;
            if (tokens is null || profile.TwitchUserId.Length == 0)
            {
                Say("teb-probe: Twitch is not connected in MELVITRA HQ");
                return 2;
            }
            // A token with less than one minute left counts as expired, so it cannot lapse partway
            // through the requests; this method never refreshes it.
            if (tokens.ExpiresAt < DateTimeOffset.UtcNow.AddMinutes(1))
            {
                Say("teb-probe: the Twitch sign-in needs a refresh: open MELVITRA HQ once and try again");
                return 3;
            }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"MELVITRA-HQ/{typeof(TwitchEnhancedClient).Assembly.GetName().Version?.ToString(3) ?? "0"}");
            var twitch = new TwitchClient(http, "YOUR_TWITCH_CLIENT_ID");
            // Blocks on the async call; any exception here ends in the outer catch with result 1.
            var key = twitch.GetStreamKeyAsync(tokens.AccessToken, profile.TwitchUserId).GetAwaiter().GetResult();

            var machine = MachineFacts.Read();
            // Shifting right by 30 turns bytes into whole gibibytes and drops the remainder, so
            // 17179869184 becomes 16; the GPU line below shifts by 20 to get mebibytes.
            Say($"PC: {machine.CpuName} ({machine.PhysicalCores}/{machine.LogicalCores} cores), {machine.MemoryTotal >> 30} GB, Windows {machine.WindowsBuild}.{machine.WindowsRevision} {machine.WindowsRelease}");
            foreach (var gpu in machine.Gpus)
                Say($"GPU: {gpu.Model} (vendor {gpu.VendorId:X4} device {gpu.DeviceId:X4}, {gpu.DedicatedMemory >> 20} MB, driver {gpu.DriverVersion})");

            var asks = new Wish[]
            {
                new Wish(2560, 1440, 60),
                new Wish(1920, 1080, 60),
            };
            // Each size is asked for on its own, and the inner try/catch lets 1080p still be tried
            // after 1440p is refused; refusals are reported, but the method still returns 0.
            foreach (var wish in asks)
            {
                Say($"--- asked for {wish.Width}x{wish.Height} {wish.Fps} fps");
                try
                {
                    var (config, censored) = AskAsync(http, key, wish, CancellationToken.None).GetAwaiter().GetResult();
                    Say($"status: {config.Status}{(config.StatusText.Length > 0 ? " · " + config.StatusText : "")}");
                    Say("tracks: " + config.Summary());
                    Say("endpoints: " + string.Join(", ", config.Endpoints.Select(e => e.Protocol + " " + e.UrlTemplate)));
                    Say("audio: " + string.Join(", ", config.Audio.Select(a => $"{a.Codec} track {a.TrackId} {a.Channels}ch {a.Kbps} kb/s")));
                    // The censored answer reaches only the report file, not the caller's callback.
                    lines.Add("answer (keys hidden):");
                    lines.Add(censored);
                }
                catch (Exception ex) { Say("refused: " + ex.Message); }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Say("teb-probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs on every return path, including the early returns 2 and 3, so the report always
            // exists; a failing write is ignored so that it cannot replace the result.
            try { File.WriteAllLines(outFile, lines); } catch { }
        }
    }

    /// <summary>
    /// POSTs the request to Twitch and reads the answer, along with a copy of it whose keys are hidden.
    /// </summary>
    public static async Task<(Config Config, string Censored)> AskAsync(
        HttpClient http, string streamKey, Wish wish, CancellationToken ct)
    {
        // The request carries a display version and the PC's facts, which are read afresh on every
        // call.
        var version = Edition.DisplayVersion(typeof(TwitchEnhancedClient).Assembly.GetName().Version ?? new Version(0, 0, 0));
        var body = TwitchEnhanced.BuildRequest(streamKey, MachineFacts.Read(), wish, version, Codecs);
        using var req = new HttpRequestMessage(HttpMethod.Post, TwitchClient.IngestBase + "/api/v3/GetClientConfiguration");
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await http.SendAsync(req, ct);
        var answer = await res.Content.ReadAsStringAsync(ct);
        // The censored copy is made before the status check, so even an error answer can be logged
        // with its keys hidden.
        var censored = Censored(answer);
        // A failed status still goes on to ParseResponse when the body looks like a JSON object,
        // so Twitch's own explanation can be read from it; only a failure with a non-JSON body
        // throws here, with the status code and reason.
        if (!res.IsSuccessStatusCode && !answer.TrimStart().StartsWith('{'))
            throw new TwitchEnhancedException($"Twitch answered {(int)res.StatusCode} {res.ReasonPhrase}.");
        return (TwitchEnhanced.ParseResponse(answer), censored);
    }

    /// <summary>The answer with every authentication turned into "(hidden)".</summary>
    public static string Censored(string answer)
    {
        try
        {
            // The JSON text null parses to a null node and yields an empty string.
            var node = JsonNode.Parse(answer);
            if (node is null) return "";
            // Only authentication fields inside ingest_endpoints entries and meta.config_id are
            // hidden; entries that are not objects are skipped, and a missing array counts as
            // empty.
            foreach (var e in node["ingest_endpoints"]?.AsArray() ?? [])
                if (e is JsonObject o && o.ContainsKey("authentication")) o["authentication"] = "(hidden)";
            if (node["meta"] is JsonObject meta && meta.ContainsKey("config_id")) meta["config_id"] = "(hidden)";
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return $"(the answer was not JSON: {answer.Length} characters)"; }
    }

    /// <summary>
    /// Encodes five seconds of a test picture and tone through the multi-track pipeline into a
    /// local file, then has ffprobe check the tracks and that their keyframes fall together.
    /// No network is used.
    /// </summary>
    public static int SelfTest(string ffmpeg, Action<string> say)
    {
        // The process id in the name keeps concurrent self-tests from sharing a file; the finally
        // block deletes the file whatever happens.
        var file = Path.Combine(Path.GetTempPath(), $"velletor-teb-selftest-{Environment.ProcessId}.flv");
        try
        {
            // A fixed answer in the shape Twitch returns: one HEVC track and four H.264 tracks,
            // all with keyint_sec 2, plus one AAC audio track.
            var answer =
                "{\"meta\":{\"config_id\":\"selftest\"},\"ingest_endpoints\":[{\"protocol\":\"RTMPS\",\"url_template\":\"rtmps://example.invalid/app/{stream_key}\",\"authentication\":\"k\"}],\r\n" +
                " \"encoder_configurations\":[\r\n" +
                "  {\"type\":\"obs_nvenc_hevc_tex\",\"width\":2560,\"height\":1440,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":9000,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p5\",\"profile\":\"main\",\"adaptive_quantization\":true,\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\r\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":1920,\"height\":1080,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":7500,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p5\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\r\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":1280,\"height\":720,\"framerate\":{\"numerator\":60,\"denominator\":1},\"settings\":{\"bitrate\":3500,\"bf\":2,\"keyint_sec\":2,\"lookahead\":true,\"preset\":\"p4\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\",\"opts\":\"lookaheadDepth=4\"}},\r\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":852,\"height\":480,\"framerate\":{\"numerator\":30,\"denominator\":1},\"gpu_scale_type\":\"OBS_SCALE_BILINEAR\",\"settings\":{\"bitrate\":1000,\"bf\":2,\"keyint_sec\":2,\"preset\":\"p5\",\"profile\":\"high\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\"}},\r\n" +
                "  {\"type\":\"obs_nvenc_h264_tex\",\"width\":640,\"height\":360,\"framerate\":{\"numerator\":30,\"denominator\":1},\"settings\":{\"bitrate\":500,\"bf\":2,\"keyint_sec\":2,\"preset\":\"p5\",\"profile\":\"main\",\"rate_control\":\"CBR\",\"tune\":\"hq\",\"multipass\":\"qres\"}}],\r\n" +
                " \"audio_configurations\":{\"live\":[{\"codec\":\"aac\",\"track_id\":0,\"channels\":2,\"settings\":{\"bitrate\":160}}]}}";
            // The lavfi test pattern is generated once at 2560x1440 and 60 fps, matching the
            // largest track, and Build is given the temporary file as its output.
            var args = TwitchEnhancedFfmpeg.Build(TwitchEnhanced.ParseResponse(answer),
                ["-f", "lavfi", "-i", "testsrc2=size=2560x1440:rate=60,format=nv12"], 2560, 1440, 60,
                ["-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000"], file, "warning").ToList();
            // The -rtmp_enhanced_codecs option and its value are removed, as BandwidthTest does
            // for a local file; -t 5 and -y go in one place before the end, which limits the
            // output to five seconds and overwrites any leftover file.
            var patchAt = args.IndexOf("-rtmp_enhanced_codecs");
            args.RemoveRange(patchAt, 2);
            args.InsertRange(args.Count - 1, ["-t", "5", "-y"]);
            // FFmpeg gets up to 120 seconds; a timeout shows up as code -1 and is reported
            // together with the last line of stderr.
            var (code, _, err) = Run(ffmpeg, args, 120);
            if (code != 0)
            {
                say($"teb-selftest: FFmpeg failed ({code}): {err.Trim().Split('\n').LastOrDefault()}");
                return 1;
            }

            // Looks for ffprobe.exe next to the given FFmpeg and otherwise leaves it to the PATH.
            var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe.exe");
            if (!File.Exists(ffprobe)) ffprobe = "ffprobe";
            // With csv=p=0, ffprobe prints one codec,width,height line per stream, for example
            // h264,1920,1080.
            var (_, streams, _) = Run(ffprobe, ["-v", "error", "-show_entries", "stream=codec_name,width,height", "-of", "csv=p=0", file], 60);
            string[] expected = ["hevc,2560,1440", "h264,1920,1080", "h264,1280,720", "h264,852,480", "h264,640,360"];
            // The audio line starts with aac and is dropped; the video lines left must match
            // expected exactly and in order, which is the order of the answer's encoder
            // configurations.
            var tracks = streams.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(l => !l.StartsWith("aac")).ToArray();
            if (!expected.SequenceEqual(tracks))
            {
                say("teb-selftest: the tracks are " + string.Join(" | ", tracks) + ", not " + string.Join(" | ", expected));
                return 1;
            }

            // Track 0's keyframe times become the reference string, and every later track's times
            // must equal it as text.
            string? keyframes = null;
            for (var track = 0; track < expected.Length; track++)
            {
                // The v:N selector counts video streams only, so the index walks the five video
                // tracks.
                var (_, packets, _) = Run(ffprobe, ["-v", "error", "-select_streams", $"v:{track}", "-show_entries", "packet=pts_time,flags", "-of", "csv=p=0", file], 60);
                // Lines whose flags contain K mark keyframes; only their pts_time values are kept,
                // joined by spaces.
                var times = string.Join(' ', packets.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(l => l.EndsWith(",K_") || l.Contains(",K"))
                    .Select(l => l.Split(',')[0]));
                if (keyframes is null) keyframes = times;
                else if (times != keyframes)
                {
                    say($"teb-selftest: track {track} has keyframes at {times}, track 0 at {keyframes}");
                    return 1;
                }
            }
            // With keyint_sec 2 over five seconds, keyframes are expected at about 0, 2 and 4
            // seconds; fewer than three times would make the match above prove little.
            if (keyframes is null || keyframes.Split(' ').Length < 3)
            {
                say("teb-selftest: too few keyframes: " + keyframes);
                return 1;
            }

            say("teb-selftest: PASS: 5 tracks (1440p HEVC + 4 x H.264) made on the GPU from one picture, keyframes together at " + keyframes);
            return 0;
        }
        catch (Exception ex) { say("teb-selftest failed: " + ex.Message); return 1; }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>Runs a program and returns its exit code, standard output and standard error; -1 when it timed out.</summary>
    private static (int ExitCode, string Output, string Error) Run(string exe, IEnumerable<string> args, int seconds)
    {
        // Both streams are redirected and no window is shown, so the child's output can be
        // captured.
        var psi = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var run = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is read to the end on this thread, so neither
        // pipe can fill up and stall the child while the other is being drained.
        var err = run.StandardError.ReadToEndAsync();
        var output = run.StandardOutput.ReadToEnd();
        // On timeout the whole process tree is killed, and -1 is returned with "timed out" in
        // place of stderr.
        if (!run.WaitForExit(seconds * 1000))
        {
            try { run.Kill(true); } catch { }
            return (-1, output, "timed out");
        }
        return (run.ExitCode, output, err.Result);
    }

    /// <summary>
    /// Sends a test picture and tone for <paramref name="seconds"/> to Twitch's bandwidth test,
    /// or to <paramref name="localFile"/> when given, and logs FFmpeg's output with the keys hidden.
    /// </summary>
    public static int BandwidthTest(int seconds, string report, string? localFile, Action<string> say)
    {
        var lines = new List<string>();
        // FFmpeg's stderr lines arrive on another thread, so the list is added to under its lock.
        void Say(string s) { lock (lines) lines.Add(s); say(s); }
        try
        {
            // Loads the tokens exactly as Probe does and gives the same results 2 and 3.
            using var store = new FolderDocs(DataFolders.Resolve(), readOnly: true);
            var profile = new StreamStore(store, readOnly: true).Load();
            var tokenJson = StreamStore.Unprotect(profile.TwitchEnc);
            var tokens = tokenJson.Length > 0 ? JsonSerializer.Deserialize<TwitchTokens>(tokenJson) : null;
            if (tokens is null || profile.TwitchUserId.Length == 0)
            {
                Say("teb-bwtest: Twitch is not connected in MELVITRA HQ");
                return 2;
            }
            if (tokens.ExpiresAt < DateTimeOffset.UtcNow.AddMinutes(1))
            {
                Say("teb-bwtest: the Twitch sign-in needs a refresh: open MELVITRA HQ once and try again");
                return 3;
            }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"MELVITRA-HQ/{typeof(TwitchEnhancedClient).Assembly.GetName().Version?.ToString(3) ?? "0"}");
            var twitch = new TwitchClient(http, "YOUR_TWITCH_CLIENT_ID");
            var key = twitch.GetStreamKeyAsync(tokens.AccessToken, profile.TwitchUserId).GetAwaiter().GetResult();
            // Always asks for 1440p60; the tracks Twitch sends back drive everything below.
            var (config, _) = AskAsync(http, key, new(2560, 1440, 60), CancellationToken.None).GetAwaiter().GetResult();
            Say("Twitch's tracks: " + config.Summary());
            // A null from PublishUrl throws here, and the catch turns that into result 1.
            var publishTo = config.PublishUrl(supportsPatch: true) ?? throw new TwitchEnhancedException("Twitch gave no address to send to");
            // Scrub gets each endpoint authentication, the stream key and the config id; values
            // shorter than four characters are left out, which also keeps empty strings away from
            // string.Replace, since it throws on an empty search value.
            var secrets = config.Endpoints.Select(e => e.Authentication ?? "").Append(key).Append(config.ConfigId).Where(x => x.Length >= 4).ToList();
            string Scrub(string s) { foreach (var x in secrets) s = s.Replace(x, "***", StringComparison.Ordinal); return s; }
            // The bandwidth-test flag joins the publish URL's query, or starts one.
            var target = localFile is null ? publishTo + (publishTo.Contains('?') ? "&" : "?") + "bandwidthtest=true" : Path.GetFullPath(localFile);
            // testsrc2 at the first track's own resolution and frame rate, read in real time.
            var resolution = config.Video[0]; var fps = (int)Math.Round(resolution.Fps);
            // Math.Round turns a rate such as 59.94 into 60 for the testsrc2 rate; -re on both
            // inputs makes them run at real-time speed, so the test lasts about as long as asked.
            string[] picture = ["-re", "-f", "lavfi", "-i", $"testsrc2=size={resolution.Width}x{resolution.Height}:rate={fps},format=nv12"];
            string[] mixer = ["-re", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000"];
            // Build returns a list whose final argument the code treats as the output, so -t goes
            // in one place before the end to limit the output's duration.
            var broadcast = TwitchEnhancedFfmpeg.Build(config, picture, resolution.Width, resolution.Height, fps, mixer, target, "warning").ToList();
            broadcast.InsertRange(broadcast.Count - 1, ["-t", seconds.ToString(CultureInfo.InvariantCulture)]);
            // For a local file, the enhanced-codecs option and its value are dropped, and -y lets
            // FFmpeg overwrite an existing file.
            if (localFile is not null)
            {
                var patchAt = broadcast.IndexOf("-rtmp_enhanced_codecs");
                broadcast.RemoveRange(patchAt, 2);
                broadcast.Insert(broadcast.Count - 1, "-y");
            }
            // The logged command quotes arguments that contain spaces or semicolons so it reads as
            // one line, and Scrub hides the secrets; the process itself gets the unquoted list.
            Say("ffmpeg " + Scrub(string.Join(' ', broadcast.Select(x => x.Contains(' ') || x.Contains(';') ? "\"" + x + "\"" : x))));
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in broadcast) psi.ArgumentList.Add(arg);
            var start = DateTime.UtcNow;
            using var ffmpeg = Process.Start(psi)!;
            string lastProgress = "";
            // Only stdout lines starting with total_size=, bitrate= or out_time= are kept, and
            // each one overwrites the previous, so lastProgress ends as the final such line.
            ffmpeg.OutputDataReceived += (_, e) => { var l = e.Data; if (l is not null && (l.StartsWith("total_size=") || l.StartsWith("bitrate=") || l.StartsWith("out_time="))) lastProgress = l; };
            // Non-empty stderr lines are scrubbed and reported through Say from the reader thread,
            // which is why Say takes the lock.
            ffmpeg.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } l) Say("ffmpeg: " + Scrub(l)); };
            ffmpeg.BeginOutputReadLine();
            ffmpeg.BeginErrorReadLine();
            // FFmpeg gets the asked duration plus one minute, for example 90 seconds for a
            // 30-second test; after that the process tree is killed.
            if (!ffmpeg.WaitForExit((seconds + 60) * 1000)) { try { ffmpeg.Kill(true); } catch { } Say("teb-bwtest: FFmpeg did not end in time and was stopped"); }
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // finish, so lastProgress and the list are complete before the summary line.
            ffmpeg.WaitForExit();
            Say($"teb-bwtest: FFmpeg ended with {ffmpeg.ExitCode} after {(DateTime.UtcNow - start).TotalSeconds:0.0} s (asked for {seconds} s); last progress: {lastProgress}");
            // Any nonzero exit code, including one after a kill, maps to 1.
            return ffmpeg.ExitCode == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Say("teb-bwtest failed: " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
        finally
        {
            // Written on every exit path, failures included; a failing write is ignored.
            try { File.WriteAllLines(report, lines); } catch { }
        }
    }
}
