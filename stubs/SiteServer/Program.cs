// Stand-in for the app's own servers, which can't be had here: the site the profile's Server
// setting names (StrmApi: sign-in, stream start and stop, the live list, feedback; TalkieApi: the
// calls under /api/talkie) and the download server (the update and FFmpeg manifests, the files they
// name, the driver feed). Accounts, sessions, rooms and feedback are kept in memory. It takes no
// video: the ingest addresses it hands out are a media server's on the same host (MediaMTX's
// defaults: RTMP on 1935, WHIP on 8889).
//   --urls http://127.0.0.1:5080        where it listens
//   --accounts ann:secret,bob:hunter2    who can sign in (name:password, comma between accounts)
//   --files <folder>                     served at /x3d/dl/<name>; a <name>.yml there is a manifest
//                                        whose "file:" line names a file beside it, answered with
//                                        that file's url, size and sha256 added
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace SiteServer;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in with its routes, configured by the arguments <see cref="Main"/> takes; not started yet.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        new Site(app.Configuration["accounts"] ?? "", app.Configuration["files"]).Map(app);
        return app;
    }
}

/// <summary>The site's state and its routes.</summary>
public sealed class Site
{
    /// <summary>How many streamers a room takes, its owner included.</summary>
    private const int Seats = 4;
    private static readonly TimeSpan SessionLife = TimeSpan.FromHours(1);

    private sealed record Account(int Id, string Name, string Password, string Key)
    {
        public string Slug => Name.ToLowerInvariant();
    }

    private sealed record Room(string Owner, bool Private, List<string> Streamers);

    private readonly List<Account> _accounts;
    private readonly Dictionary<string, (Account Who, DateTimeOffset Until)> _sessions = [];
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _files;
    private int _feedback;

    public Site(string accounts, string? files)
    {
        // The stream key follows from the name and password, so a key the app keeps still works
        // after the stand-in restarts.
        _accounts = accounts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.Split(':', 2))
            .Where(p => p.Length == 2)
            .Select((p, i) => new Account(i + 1, p[0], p[1],
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(p[0] + ":" + p[1])))[..32]))
            .ToList();
        _files = files;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/login", ([FromBody] JsonObject body, HttpContext c) =>
            _accounts.FirstOrDefault(a => a.Name.Equals(Text(body, "username"), StringComparison.OrdinalIgnoreCase)
                                          && a.Password == Text(body, "password")) is { } who
                ? Results.Json(new { username = who.Name, stream_key = who.Key, url = Page(c, who.Slug) })
                : Error(401, "Wrong name or password."));

        app.MapPost("/api/stream/start", ([FromBody] JsonObject body, HttpContext c) =>
        {
            if (ByKey(c) is not { } who) return Error(401, "Unknown stream key.");
            var slug = Text(body, "costream_to") ?? who.Slug;
            lock (_rooms)
            {
                if (slug == who.Slug)
                    _rooms[slug] = new Room(who.Name, body["private"]?.GetValue<bool>() ?? false, [who.Name]);
                else if (!_rooms.TryGetValue(slug, out var room)) return Error(404, $"{slug} is not live.");
                else if (room.Streamers.Count >= Seats) return Error(409, $"{slug}'s room is full.");
                else if (!room.Streamers.Contains(who.Name)) room.Streamers.Add(who.Name);
            }
            return Results.Json(new
            {
                url = Page(c, slug),
                ingest = new { protocol = "whip", url = Whip(c, slug), secret = who.Key },
                rtmp = new { url = $"rtmp://{c.Request.Host.Host}/{slug}", secret = who.Key },
            });
        });

        app.MapPost("/api/stream/stop", ([FromBody] JsonObject body, HttpContext c) =>
        {
            if (ByKey(c) is not { } who) return Error(401, "Unknown stream key.");
            Leave(Text(body, "room") ?? who.Slug, who);
            return Results.NoContent();
        });

        app.MapGet("/api/live", () => Results.Json(new { channels = Live() }));

        app.MapPost("/api/feedback", ([FromBody] JsonObject body, HttpContext c) =>
        {
            var who = ByKey(c);
            if (Bearer(c) is not null && who is null) return Error(401, "Unknown stream key.");
            if (Text(body, "message") is not { Length: > 0 } message) return Error(400, "The message is empty.");
            var id = Interlocked.Increment(ref _feedback);
            Console.WriteLine($"feedback #{id} ({Text(body, "kind")}, {who?.Name ?? Text(body, "email") ?? "anonymous"}, version {Text(body, "version")}): {message}");
            return Results.Json(new { id });
        });

        var talkie = app.MapGroup("/api/talkie");
        talkie.MapPost("/session", ([FromBody] JsonObject body) =>
        {
            if (_accounts.FirstOrDefault(a => a.Key == Text(body, "key")) is not { } who) return Error(401, "Unknown stream key.");
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var until = DateTimeOffset.UtcNow + SessionLife;
            lock (_sessions) _sessions[token] = (who, until);
            return Results.Json(new { token, expiresAt = until, user = new { id = who.Id, username = who.Name, displayName = who.Name } });
        });
        // The stand-in keeps no Talkie messages, so nothing is ever unread.
        talkie.MapGet("/unread", (HttpContext c) => BySession(c) is null ? Expired() : Results.Json(new { unread = false }));
        talkie.MapPost("/channels/{id:int}/stream", (int id, HttpContext c) =>
            BySession(c) is null ? Expired() : Results.Json(new { url = Whip(c, VoiceRoom(id)), secret = Bearer(c) }));
        talkie.MapPost("/channels/{id:int}/stream/state", (int id, [FromBody] JsonObject body, HttpContext c) =>
        {
            if (BySession(c) is not { } who) return Expired();
            // A voice room's stream is seen only by the people in the room.
            if (body["live"]?.GetValue<bool>() != true) Leave(VoiceRoom(id), who);
            else lock (_rooms)
            {
                if (!_rooms.TryGetValue(VoiceRoom(id), out var room)) _rooms[VoiceRoom(id)] = new Room(who.Name, true, [who.Name]);
                else if (!room.Streamers.Contains(who.Name)) room.Streamers.Add(who.Name);
            }
            return Results.NoContent();
        });
        talkie.MapGet("/live", (HttpContext c) => BySession(c) is null ? Expired() : Results.Json(Live()));

        app.MapGet("/x3d/dl/{name}", (string name, HttpContext c) =>
        {
            var path = _files is null || name != Path.GetFileName(name) ? null : Path.Combine(_files, name);
            if (path is null || !File.Exists(path)) return Error(404, $"No {name} here.");
            return name.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) ? Manifest(c, path) : Results.File(Path.GetFullPath(path));
        });
    }

    /// <summary>
    /// The manifest with the url, size and sha256 of the file its "file:" line names; they come
    /// last, so they win over any the folder's copy holds.
    /// </summary>
    private IResult Manifest(HttpContext c, string path)
    {
        var text = File.ReadAllText(path);
        var file = text.Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            .Select(l => Path.GetFileName(l[5..].Trim())).LastOrDefault();
        var target = file is { Length: > 0 } ? Path.Combine(_files!, file) : null;
        if (target is null || !File.Exists(target)) return Error(404, $"{Path.GetFileName(path)} names no file that is here.");
        using var stream = File.OpenRead(target);
        var sha = Convert.ToHexStringLower(SHA256.HashData(stream));
        return Results.Text(text.TrimEnd() + $"\nurl: {Root(c)}/x3d/dl/{Uri.EscapeDataString(file!)}\nsize: {stream.Length}\nsha256: {sha}\n");
    }

    private void Leave(string slug, Account who)
    {
        lock (_rooms)
        {
            if (!_rooms.TryGetValue(slug, out var room)) return;
            // The owner leaving ends the room; anybody else only gives up a seat.
            if (room.Owner == who.Name) _rooms.Remove(slug);
            else room.Streamers.Remove(who.Name);
        }
    }

    private object[] Live()
    {
        lock (_rooms)
            return _rooms.Select(r => (object)new { slug = r.Key, owner = r.Value.Owner, @private = r.Value.Private, full = r.Value.Streamers.Count >= Seats }).ToArray();
    }

    private static string? Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

    private Account? ByKey(HttpContext c) => Bearer(c) is { } key ? _accounts.FirstOrDefault(a => a.Key == key) : null;

    private Account? BySession(HttpContext c)
    {
        lock (_sessions)
            return Bearer(c) is { } token && _sessions.TryGetValue(token, out var s) && s.Until > DateTimeOffset.UtcNow ? s.Who : null;
    }

    private static string VoiceRoom(int id) => $"voice-{id}";
    private static string Root(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    private static string Page(HttpContext c, string slug) => $"{Root(c)}/{slug}";
    private static string Whip(HttpContext c, string slug) => $"http://{c.Request.Host.Host}:8889/{slug}/whip";

    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

    private static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
    private static IResult Expired() => Error(401, "session expired");
}
