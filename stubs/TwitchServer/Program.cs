// Stand-in for Twitch's servers, which can't be had here: the sign-in TwitchClient calls under
// /oauth2 (device code, tokens, refresh, revoke), the Helix calls under /helix (the user, the
// category search, the channel's title and category, the stream key, EventSub subscriptions), the
// ingest list at /ingests, Enhanced Broadcasting's /api/v3/GetClientConfiguration, and the EventSub
// websocket at /ws. Accounts, codes, tokens, channels and subscriptions are kept in memory. It
// takes no video: the ingest it hands out is a media server's on the same host
// (rtmp://<host>/app/<key>, on RTMP's port 1935, MediaMTX's default).
//   --urls http://127.0.0.1:5090            where it listens
//   --accounts ann,bob                      who can approve a sign-in at /activate (comma between accounts)
//   --categories "Just Chatting,Fortnite"   what the category search looks through
// POST /events (a form or JSON: type, broadcaster_user_id and the event's fields) makes an event:
// every websocket subscribed to that type for that broadcaster gets its notification.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc;

namespace TwitchServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in with its routes, configured by the arguments <see cref="Main"/> takes; not started yet.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        new Twitch(app.Configuration["accounts"] ?? "", app.Configuration["categories"] ?? "").Map(app);
        return app;
    }
}

/// <summary>Twitch's state and its routes.</summary>
public sealed class Twitch
{
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TokenLife = TimeSpan.FromHours(4);
    /// <summary>Seconds between sign-in polls: Twitch asks for 5, one is enough on one's own machine.</summary>
    private const int PollInterval = 1;
    private const int KeepaliveSeconds = 10;
    private const int MaxTracks = 5;
    /// <summary>The usual heights of Enhanced Broadcasting tracks; those under the size asked for follow it.</summary>
    private static readonly int[] Heights = [1440, 1080, 720, 480, 360];

    private sealed record Account(string Id, string Login, string DisplayName, string StreamKey);

    private sealed record Device(string UserCode, DateTimeOffset Until) { public Account? Approved { get; set; } }

    private sealed record Token(Account Who, bool Refresh, DateTimeOffset Until);

    private sealed record Subscription(string Id, string Type, string Version, JsonObject Condition, string SessionId, DateTimeOffset Created);

    private readonly object _gate = new();
    private readonly List<Account> _accounts;
    private readonly List<(string Id, string Name)> _categories;
    /// <summary>Sign-ins waiting or approved, by device code.</summary>
    private readonly Dictionary<string, Device> _devices = [];
    private readonly Dictionary<string, Token> _tokens = [];
    private readonly Dictionary<string, (string? Title, string? GameId)> _channels = [];
    /// <summary>What is waiting to go out on each websocket, by session id.</summary>
    private readonly Dictionary<string, Channel<string>> _sockets = [];
    private readonly List<Subscription> _subscriptions = [];

    public Twitch(string accounts, string categories)
    {
        // Ids follow the order given; the stream key is made anew at each start, as the app
        // fetches it at each go-live.
        _accounts = Split(accounts).Select((name, i) => new Account($"{1001 + i}", name.ToLowerInvariant(), name, $"live_{1001 + i}_{New(15)}")).ToList();
        _categories = Split(categories).Select((name, i) => ($"{i + 1}", name)).ToList();
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/oauth2/device", async (HttpContext c) =>
        {
            if (await FormAsync(c) is null) return Error(400, "missing client id");
            var (device, user) = (New(20), RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 8));
            lock (_gate) _devices[device] = new Device(user, DateTimeOffset.UtcNow + CodeLife);
            return Results.Json(new
            {
                device_code = device, user_code = user, verification_uri = $"{Root(c)}/activate?device-code={user}",
                expires_in = (int)CodeLife.TotalSeconds, interval = PollInterval,
            });
        });

        app.MapPost("/oauth2/token", async (HttpContext c) =>
        {
            if (await FormAsync(c) is not { } form) return Error(400, "missing client id");
            lock (_gate)
            {
                if (form["grant_type"] == "refresh_token")
                {
                    // A refresh token is spent: the answer carries the next one.
                    var refresh = form["refresh_token"].ToString();
                    if (!_tokens.TryGetValue(refresh, out var held) || !held.Refresh) return Error(400, "Invalid refresh token");
                    _tokens.Remove(refresh);
                    return Issue(held.Who);
                }
                var code = form["device_code"].ToString();
                if (!_devices.TryGetValue(code, out var device)) return Error(400, "invalid device code");
                if (device.Until < DateTimeOffset.UtcNow)
                {
                    _devices.Remove(code);
                    return Error(400, "expired_token");
                }
                if (device.Approved is null) return Error(400, "authorization_pending");
                _devices.Remove(code);
                return Issue(device.Approved);
            }
        });

        app.MapPost("/oauth2/revoke", async (HttpContext c) =>
        {
            if (await FormAsync(c) is not { } form) return Error(400, "missing client id");
            lock (_gate) return _tokens.Remove(form["token"].ToString()) ? Results.Ok() : Error(400, "Invalid token");
        });

        app.MapGet("/activate", (HttpContext c) => Activate(c.Request.Query["device-code"].ToString(), ""));
        app.MapPost("/activate", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var (code, name) = (form["code"].ToString().Trim(), form["account"].ToString().Trim());
            var who = _accounts.FirstOrDefault(a => a.Login == name.ToLowerInvariant());
            lock (_gate)
            {
                var device = _devices.Values.FirstOrDefault(d => d.UserCode.Equals(code, StringComparison.OrdinalIgnoreCase)
                                                                 && d.Until > DateTimeOffset.UtcNow && d.Approved is null);
                if (device is null) return Activate(code, "No sign-in is waiting for that code.", 400);
                if (who is null) return Activate(code, $"There is no account \"{name}\".", 400);
                device.Approved = who;
            }
            return Results.Content($"<!doctype html><p>{WebUtility.HtmlEncode(who.DisplayName)} is connected: go back to the app.</p>", "text/html");
        });

        var helix = app.MapGroup("/helix");
        helix.MapGet("/users", (HttpContext c) => Caller(c) is { } who
            ? Results.Json(new { data = new[] { new { id = who.Id, login = who.Login, display_name = who.DisplayName } } })
            : Unauthorized());

        helix.MapGet("/search/categories", (HttpContext c) =>
        {
            if (Caller(c) is null) return Unauthorized();
            var query = c.Request.Query["query"].ToString().Trim();
            if (query.Length == 0) return Error(400, "Missing required parameter \"query\"");
            var first = int.TryParse(c.Request.Query["first"], out var n) ? n : 20;
            return Results.Json(new
            {
                data = _categories.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(first)
                    .Select(x => new { id = x.Id, name = x.Name }),
            });
        });

        helix.MapPatch("/channels", ([FromBody] JsonObject body, HttpContext c) =>
        {
            if (Caller(c) is not { } who) return Unauthorized();
            if (c.Request.Query["broadcaster_id"] != who.Id) return NotYours();
            var game = Text(body["game_id"]);
            if (game is not null && _categories.All(x => x.Id != game)) return Error(400, "The game_id is not valid.");
            (string? Title, string? GameId) now;
            lock (_gate)
            {
                var was = _channels.GetValueOrDefault(who.Id);
                _channels[who.Id] = now = (Text(body["title"]) ?? was.Title, game ?? was.GameId);
            }
            Console.WriteLine($"channel {who.Login}: \"{now.Title}\" in {_categories.FirstOrDefault(x => x.Id == now.GameId).Name ?? "no category"}");
            return Results.NoContent();
        });

        helix.MapGet("/streams/key", (HttpContext c) =>
            Caller(c) is not { } who ? Unauthorized()
            : c.Request.Query["broadcaster_id"] != who.Id ? NotYours()
            : Results.Json(new { data = new[] { new { stream_key = who.StreamKey } } }));

        helix.MapPost("/eventsub/subscriptions", ([FromBody] JsonObject body, HttpContext c) =>
        {
            if (Caller(c) is null) return Unauthorized();
            if (Text(body["type"]) is not { } type || Text(body["version"]) is not { } version || body["condition"] is not JsonObject condition)
                return Error(400, "type, version and condition are needed.");
            var session = Text((body["transport"] as JsonObject)?["session_id"]);
            Subscription sub;
            lock (_gate)
            {
                if (session is null || !_sockets.ContainsKey(session))
                    return Error(400, "The websocket session does not exist or has already disconnected.");
                _subscriptions.Add(sub = new Subscription(Guid.NewGuid().ToString(), type, version,
                    (JsonObject)condition.DeepClone(), session, DateTimeOffset.UtcNow));
            }
            return Results.Json(new JsonObject { ["data"] = new JsonArray(Describe(sub)) }, statusCode: 202);
        });

        app.MapGet("/ingests", (HttpContext c) => Results.Json(new
        {
            ingests = new[] { new { name = $"stand-in ({c.Request.Host.Host})", @default = true, url_template = Rtmp(c) } },
        }));

        app.MapPost("/api/v3/GetClientConfiguration", ([FromBody] JsonObject body, HttpContext c) =>
        {
            var key = Text(body["authentication"]);
            if (_accounts.All(a => a.StreamKey != key)) return Results.Json(Status("error", "The stream key is not known."), statusCode: 401);
            var answer = Tracks(body);
            answer["meta"] = new JsonObject { ["config_id"] = New(8) };
            answer["ingest_endpoints"] = new JsonArray(new JsonObject { ["protocol"] = "RTMP", ["url_template"] = Rtmp(c), ["authentication"] = key });
            answer["audio_configurations"] = new JsonObject
            {
                ["live"] = new JsonArray(new JsonObject { ["codec"] = "aac", ["track_id"] = 0, ["channels"] = 2, ["settings"] = new JsonObject { ["bitrate"] = 160 } }),
            };
            return Results.Json(answer);
        });

        app.UseWebSockets();
        var stopping = app.Lifetime.ApplicationStopping;
        app.Map("/ws", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, stopping);
            var (id, queue) = (Guid.NewGuid().ToString(), Channel.CreateUnbounded<string>());
            lock (_gate) _sockets[id] = queue;
            try { await ServeAsync(ws, id, queue.Reader, ended.Token); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                // A session's subscriptions end with it, as on Twitch.
                lock (_gate)
                {
                    _sockets.Remove(id);
                    _subscriptions.RemoveAll(s => s.SessionId == id);
                }
            }
        });

        app.MapPost("/events", async (HttpContext c) =>
        {
            var fields = c.Request.HasFormContentType
                ? new JsonObject((await c.Request.ReadFormAsync()).Select(f => KeyValuePair.Create(f.Key, Value(f.Key, f.Value.ToString()))))
                : await c.Request.ReadFromJsonAsync<JsonObject>() ?? [];
            var (type, broadcaster) = (Text(fields["type"]), fields["broadcaster_user_id"]?.ToString());
            if (type is null || broadcaster is not { Length: > 0 }) return Error(400, "type and broadcaster_user_id are needed.");
            fields.Remove("type");
            var sent = 0;
            lock (_gate)
                foreach (var s in _subscriptions.Where(s => s.Type == type
                             && (s.Condition["broadcaster_user_id"] ?? s.Condition["to_broadcaster_user_id"])?.ToString() == broadcaster))
                    if (_sockets[s.SessionId].Writer.TryWrite(Message("notification", new JsonObject { ["subscription"] = Describe(s), ["event"] = fields.DeepClone() }, s)))
                        sent++;
            return Results.Json(new { sent });
        });
    }

    /// <summary>
    /// The tracks for what the request asks: the size asked for, then the usual heights under it,
    /// as many as it allows (5 at most) and within its total bitrate; the top track HEVC when the
    /// request offers it, the others H.264.
    /// </summary>
    private static JsonObject Tracks(JsonObject body)
    {
        var wish = body["preferences"] as JsonObject ?? [];
        var (width, height) = ((int)Number(wish["width"], 1920), (int)Number(wish["height"], 1080));
        var rate = wish["framerate"] as JsonObject;
        var fps = (int)(Number(rate?["numerator"], 60) / Math.Max(1, Number(rate?["denominator"], 1)));
        var most = Math.Clamp(Number(wish["maximum_video_tracks"], MaxTracks), 1, MaxTracks);
        var maxKbps = Number(wish["maximum_aggregate_bitrate"], long.MaxValue) / 1000;
        var hevc = (body["client"]?["supported_codecs"] as JsonArray ?? []).Any(x => Text(x) is "h265" or "hevc");
        var tracks = new JsonArray();
        var total = 0L;
        foreach (var h in Heights.Where(h => h < height).Prepend(height))
        {
            if (tracks.Count == most) break;
            var top = tracks.Count == 0 && hevc;
            var (w, f) = (width * h / height / 2 * 2, h >= 720 ? fps : Math.Min(fps, 30));
            // Bits per pixel: 0.05 for H.264, and 70 % of that for HEVC.
            var kbps = (long)((double)w * h * f * (top ? 0.035 : 0.05) / 1000);
            if (total + kbps > maxKbps) continue;
            total += kbps;
            tracks.Add(new JsonObject
            {
                ["type"] = top ? "obs_nvenc_hevc_tex" : "obs_nvenc_h264_tex",
                ["width"] = w,
                ["height"] = h,
                ["framerate"] = new JsonObject { ["numerator"] = f, ["denominator"] = 1 },
                ["settings"] = new JsonObject { ["bitrate"] = kbps, ["keyint_sec"] = 2, ["profile"] = top ? "main" : "high" },
            });
        }
        var answer = tracks.Count == 0 ? Status("unsupported", $"No track fits in {maxKbps} kb/s.") : [];
        answer["encoder_configurations"] = tracks;
        return answer;
    }

    /// <summary>Sends the welcome, then what is queued for the session, and a keepalive after each quiet spell.</summary>
    private static async Task ServeAsync(WebSocket ws, string id, ChannelReader<string> queue, CancellationToken ct)
    {
        var closed = DrainAsync(ws, ct);
        await SendAsync(ws, Message("session_welcome", new JsonObject
        {
            ["session"] = new JsonObject
            {
                ["id"] = id, ["status"] = "connected", ["connected_at"] = Now(),
                ["keepalive_timeout_seconds"] = KeepaliveSeconds, ["reconnect_url"] = null,
            },
        }), ct);
        Task<string>? next = null;
        while (true)
        {
            next ??= queue.ReadAsync(ct).AsTask();
            var done = await Task.WhenAny(next, closed, Task.Delay(TimeSpan.FromSeconds(KeepaliveSeconds), ct));
            if (done == closed) return;
            ct.ThrowIfCancellationRequested();
            var text = done == next ? await next : Message("session_keepalive", []);
            if (done == next) next = null;
            await SendAsync(ws, text, ct);
        }
    }

    /// <summary>Reads until the other end closes: the app sends nothing on the socket.</summary>
    private static async Task DrainAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[1024];
        while ((await ws.ReceiveAsync(buffer, ct)).MessageType != WebSocketMessageType.Close) { }
    }

    private static Task SendAsync(WebSocket ws, string text, CancellationToken ct) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);

    private static string Message(string type, JsonObject payload, Subscription? about = null)
    {
        var meta = new JsonObject { ["message_id"] = Guid.NewGuid().ToString(), ["message_type"] = type, ["message_timestamp"] = Now() };
        if (about is not null) (meta["subscription_type"], meta["subscription_version"]) = (about.Type, about.Version);
        return new JsonObject { ["metadata"] = meta, ["payload"] = payload }.ToJsonString();
    }

    private static JsonObject Describe(Subscription s) => new()
    {
        ["id"] = s.Id, ["status"] = "enabled", ["type"] = s.Type, ["version"] = s.Version, ["condition"] = s.Condition.DeepClone(),
        ["transport"] = new JsonObject { ["method"] = "websocket", ["session_id"] = s.SessionId },
        ["created_at"] = s.Created.ToString("o"),
    };

    /// <summary>A new pair of tokens for the account; called under the gate.</summary>
    private IResult Issue(Account who)
    {
        var (access, refresh) = (New(15), New(25));
        _tokens[access] = new Token(who, false, DateTimeOffset.UtcNow + TokenLife);
        _tokens[refresh] = new Token(who, true, DateTimeOffset.MaxValue);
        return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = (int)TokenLife.TotalSeconds, token_type = "bearer" });
    }

    /// <summary>The account whose access token the Helix call carries, with a Client-Id header; null otherwise.</summary>
    private Account? Caller(HttpContext c)
    {
        var auth = c.Request.Headers.Authorization.ToString();
        if (c.Request.Headers["Client-Id"].ToString().Length == 0 || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (_gate)
            return _tokens.TryGetValue(auth[7..].Trim(), out var t) && !t.Refresh && t.Until > DateTimeOffset.UtcNow ? t.Who : null;
    }

    private IResult Activate(string code, string message, int status = 200) => Results.Content($"""
        <!doctype html><title>Activate</title>
        <form method="post" action="/activate"><p>{WebUtility.HtmlEncode(message)}</p>
        <p><label>Code <input name="code" value="{WebUtility.HtmlEncode(code)}"></label></p>
        <p><label>Account <input name="account"></label> ({WebUtility.HtmlEncode(string.Join(", ", _accounts.Select(a => a.Login)))})</p>
        <button>Authorize</button></form>
        """, "text/html", statusCode: status);

    /// <summary>The sign-in's form when it names a client id; Twitch takes any, but wants one.</summary>
    private static async Task<IFormCollection?> FormAsync(HttpContext c)
    {
        var form = await c.Request.ReadFormAsync();
        return form["client_id"].ToString().Length > 0 ? form : null;
    }

    /// <summary>
    /// A form field as JSON: whole numbers and true/false become numbers and booleans, as Twitch
    /// sends bits, viewers and the like; ids stay text, as Twitch sends them.
    /// </summary>
    private static JsonNode? Value(string name, string text) =>
        name.EndsWith("_id") ? text : long.TryParse(text, out var n) ? n : bool.TryParse(text, out var b) ? b : text;

    private static JsonObject Status(string result, string text) =>
        new() { ["status"] = new JsonObject { ["result"] = result, ["html_en_us"] = text } };

    private static IEnumerable<string> Split(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private static string New(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    private static string Now() => DateTimeOffset.UtcNow.ToString("o");
    private static string Root(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    private static string Rtmp(HttpContext c) => $"rtmp://{c.Request.Host.Host}/app/{{stream_key}}";

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

    private static long Number(JsonNode? node, long fallback) => node is JsonValue v && v.TryGetValue<long>(out var n) ? n : fallback;

    private static IResult Error(int status, string message) => Results.Json(new { status, message }, statusCode: status);
    private static IResult Unauthorized() => Error(401, "The OAuth token is not valid, or the Client-Id header is missing.");
    private static IResult NotYours() => Error(403, "The broadcaster_id must be the user the OAuth token is for.");
}
