/*
 * Talks to the site's JSON API over HTTP. Each public call builds a JSON body, hands it with an
 * optional bearer token to one shared sender, and picks its fields out of the JSON object that
 * comes back. The sender turns connection failures, timeouts and unsuccessful answers into
 * StrmApiException, so callers handle one exception type. Fields are read leniently: a missing or
 * wrongly typed field gives "" or false instead of throwing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The site's client: sign-in, a stream's start and stop, who is live, and feedback. The site's
/// address is the profile's Server setting; the stream key is the account's token.
/// </summary>
public sealed class StrmApi(HttpClient http, string server)
{
    private readonly string _base = server.TrimEnd('/');

    public sealed record Login(string Username, string StreamKey, string Url);

    /// <summary>The page the stream shows on, and where to send it: the site's preferred way, and RTMP when it offers that too.</summary>
    public sealed record Start(string Url, IngestTarget? Preferred, IngestTarget? Rtmp);

    public async Task<Login> LoginAsync(string username, string password)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/login", null, new JsonObject
        {
            ["username"] = username,
            ["password"] = password,
        }).ConfigureAwait(false);
        var key = Text(answer, "stream_key");
        if (key.Length == 0) throw new StrmApiException("The site sent no stream key.");
        // The site's spelling of the name wins; when it sends none, the name as typed is kept. A
        // missing url gives "".
        return new Login(Text(answer, "username") is { Length: > 0 } name ? name : username, key, Text(answer, "url"));
    }

    /// <summary>Announces a stream: on your own channel, or into <paramref name="coStreamTo"/>'s room.</summary>
    public async Task<Start> StartAsync(string key, string title, string game, string? coStreamTo = null, bool isPrivate = false)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/stream/start", key, new JsonObject
        {
            ["title"] = title,
            ["game"] = game,
            ["costream_to"] = coStreamTo,
            ["private"] = isPrivate,
        }).ConfigureAwait(false);
        // The ingest entry takes its protocol from the answer, while the rtmp entry is always read
        // as RTMP whatever it says. Either one is null when it is absent or has no url.
        return new Start(Text(answer, "url"), Target(answer?["ingest"]), Target(answer?["rtmp"], IngestProtocol.Rtmp));
    }

    /// <summary>Takes the announcement back, for the room it went into (null for your own channel).</summary>
    public Task StopAsync(string key, string? room)
        => SendAsync(HttpMethod.Post, "/api/stream/stop", key, new JsonObject { ["room"] = room });

    public async Task<IReadOnlyList<LiveChannel>> LiveAsync()
    {
        var answer = await SendAsync(HttpMethod.Get, "/api/live", null, null).ConfigureAwait(false);
        // A missing "channels" array gives an empty list; entries that are not objects, and
        // channels without a slug, are dropped.
        return (answer?["channels"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(c => new LiveChannel(Text(c, "slug"), Text(c, "owner"), Bool(c, "private"), Bool(c, "full")))
            .Where(c => c.Slug.Length > 0)
            .ToList();
    }

    /// <summary>Sends a message, under the account when a token is given; returns its number.</summary>
    public async Task<int> SendFeedbackAsync(string? token, string kind, string message, string? email, string version)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/feedback", token, new JsonObject
        {
            ["kind"] = kind,
            ["message"] = message.Trim(),
            ["email"] = email?.Trim(),
            ["version"] = version,
        }).ConfigureAwait(false);
        // 0 when the site sends no integer id.
        return answer?["id"] is JsonValue id && id.TryGetValue<int>(out var n) ? n : 0;
    }

    private async Task<JsonObject?> SendAsync(HttpMethod method, string path, string? token, JsonObject? body)
    {
        // This check runs before any request, so an unset Server, or a "file:" one, fails here
        // without touching the network.
        if (!_base.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            throw new StrmApiException("The site's address is not set.");
        using var request = new HttpRequestMessage(method, _base + path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);
        string text;
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request).ConfigureAwait(false);
            // The body is read before the status is checked, so that an error answer can supply
            // its own message.
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only connection failures and timeouts are wrapped, with status 0; any other
            // exception passes through unchanged.
            throw new StrmApiException("The site cannot be reached: " + e.Message);
        }
        using (response)
        {
            JsonObject? json = null;
            // An empty body, one that does not parse, or one that is not an object leaves json
            // null. A successful call then returns null, and the callers' ?. reads fall back to
            // defaults.
            try { json = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; } catch (JsonException) { }
            if (response.IsSuccessStatusCode) return json;
            var status = (int)response.StatusCode;
            var error = Text(json, "error");
            // A 401 with {"error":"expired"} gives "Sign in again: … (expired)". A 500 without an
            // error field gives "The site answered 500 Internal Server Error.".
            throw new StrmApiException(status == 401
                ? "Sign in again: the site did not accept your account." + (error.Length > 0 ? $" ({error})" : "")
                : error.Length > 0 ? error : $"The site answered {status} {response.ReasonPhrase}.", status);
        }
    }

    private static IngestTarget? Target(JsonNode? node, IngestProtocol? protocol = null)
    {
        if (node is not JsonObject o || Text(o, "url").Length == 0) return null;
        // A missing or unknown protocol falls back to RTMP.
        var p = protocol ?? Text(o, "protocol").ToLowerInvariant() switch
        {
            "whip" => IngestProtocol.Whip,
            "srt" => IngestProtocol.Srt,
            _ => IngestProtocol.Rtmp,
        };
        return new IngestTarget(p, Text(o, "url"), Text(o, "secret"));
    }

    /// <summary>
    /// A value that is not a JSON string, such as a number, reads as "".
    /// </summary>
    private static string Text(JsonObject? o, string name)
        => o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Only a JSON true counts; a string "true" or a missing field gives false.
    /// </summary>
    private static bool Bool(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
