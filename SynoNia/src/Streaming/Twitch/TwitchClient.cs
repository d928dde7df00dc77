using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace SynoNia.Streaming.Twitch;

/// <summary>Twitch's tokens; ExpiresAt is when the access token runs out.</summary>
public sealed record TwitchTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

/// <summary>The device code sign-in: the code to type at the address, for how long (s), and how often to ask (s).</summary>
public sealed record TwitchDeviceCode(string DeviceCode, string UserCode, string VerificationUri, int ExpiresIn, int Interval);

public enum DevicePollState { Pending, SlowDown, Expired, Refused, Authorized, Failed }

/// <summary>One answer while waiting for the sign-in: the tokens once authorized, Twitch's words when it failed.</summary>
public sealed record DevicePoll(DevicePollState State, TwitchTokens? Tokens = null, string Message = "");

public sealed record TwitchUser(string Id, string Login, string DisplayName);

/// <summary>Twitch no longer takes the sign-in: it has to be made again.</summary>
public sealed class TwitchSignInNeededException(string message) : Exception(message);

/// <summary>
/// Twitch's sign-in (device code), its Helix API for the user, the channel and the stream key,
/// and its ingest list. Every Twitch address the app uses stands here, so they can be pointed
/// elsewhere.
/// </summary>
public sealed class TwitchClient(HttpClient http, string clientId)
{
    /// <summary>Sign-in: the device code, tokens and revoking.</summary>
    public static string IdBase { get; set; } = "https://id.twitch.tv";
    public static string HelixBase { get; set; } = "https://api.twitch.tv/helix";
    /// <summary>The ingest list, and Enhanced Broadcasting's GetClientConfiguration.</summary>
    public static string IngestBase { get; set; } = "https://ingest.twitch.tv";
    public static string EventSubUrl { get; set; } = "wss://eventsub.wss.twitch.tv/ws";

    /// <summary>
    /// Points the four addresses at one server that answers them all, such as the stand-in in
    /// stubs/TwitchServer: sign-in and the ingest at its root, Helix under /helix, EventSub at /ws.
    /// </summary>
    public static void PointAt(string url)
    {
        var root = url.TrimEnd('/');
        IdBase = IngestBase = root;
        HelixBase = root + "/helix";
        EventSubUrl = (root.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws") + root[root.IndexOf(':')..] + "/ws";
    }

    /// <summary>What the app asks to do: read the stream key, set the title and category, hear follows, subs, bits and chat.</summary>
    public const string Scopes = "channel:read:stream_key channel:manage:broadcast moderator:read:followers channel:read:subscriptions bits:read user:read:chat";

    public async Task<TwitchDeviceCode> StartDeviceAsync(CancellationToken ct)
    {
        var (status, json) = await PostFormAsync("/oauth2/device", new() { ["client_id"] = clientId, ["scopes"] = Scopes }, ct);
        if (status != HttpStatusCode.OK) throw new InvalidOperationException("Twitch did not start the sign-in: " + Message(json));
        return new TwitchDeviceCode(Text(json, "device_code"), Text(json, "user_code"), Text(json, "verification_uri"),
            Int(json, "expires_in", 1800), Int(json, "interval", 5));
    }

    public async Task<DevicePoll> PollDeviceAsync(TwitchDeviceCode code, CancellationToken ct)
    {
        var (status, json) = await PostFormAsync("/oauth2/token", new()
        {
            ["client_id"] = clientId,
            ["scopes"] = Scopes,
            ["device_code"] = code.DeviceCode,
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
        }, ct);
        if (status == HttpStatusCode.OK) return new DevicePoll(DevicePollState.Authorized, Tokens(json));
        var message = Message(json);
        return new DevicePoll(message switch
        {
            "authorization_pending" => DevicePollState.Pending,
            "slow_down" => DevicePollState.SlowDown,
            "expired_token" or "invalid device code" => DevicePollState.Expired,
            "access_denied" => DevicePollState.Refused,
            _ => DevicePollState.Failed,
        }, null, message);
    }

    /// <summary>New tokens for the refresh token; a refusal means signing in again.</summary>
    public async Task<TwitchTokens> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var (status, json) = await PostFormAsync("/oauth2/token", new()
        {
            ["client_id"] = clientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        }, ct);
        if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            throw new TwitchSignInNeededException("Twitch wants you to connect again: " + Message(json));
        if (status != HttpStatusCode.OK) throw new InvalidOperationException("Twitch did not renew the sign-in: " + Message(json));
        return Tokens(json);
    }

    public async Task RevokeAsync(string token, CancellationToken ct)
    {
        var (status, json) = await PostFormAsync("/oauth2/revoke", new() { ["client_id"] = clientId, ["token"] = token }, ct);
        // A token Twitch no longer knows is as good as revoked.
        if (status is not (HttpStatusCode.OK or HttpStatusCode.BadRequest))
            throw new InvalidOperationException("Twitch did not cancel the sign-in: " + Message(json));
    }

    public async Task<TwitchUser> GetUserAsync(string access, CancellationToken ct)
    {
        var user = (await HelixAsync(HttpMethod.Get, "/users", access, null, ct))?["data"]?[0] as JsonObject
            ?? throw new InvalidOperationException("Twitch sent no user.");
        return new TwitchUser(Text(user, "id"), Text(user, "login"), Text(user, "display_name"));
    }

    /// <summary>The id of the category named (an exact name first, else Twitch's best match); null for none.</summary>
    public async Task<string?> FindCategoryAsync(string access, string game, CancellationToken ct)
    {
        if (game.Trim().Length == 0) return null;
        var found = ((await HelixAsync(HttpMethod.Get, "/search/categories?first=10&query=" + Uri.EscapeDataString(game.Trim()), access, null, ct))?["data"]
            as JsonArray ?? []).OfType<JsonObject>().ToList();
        var match = found.FirstOrDefault(c => Text(c, "name").Equals(game.Trim(), StringComparison.OrdinalIgnoreCase)) ?? found.FirstOrDefault();
        return match is null ? null : Text(match, "id");
    }

    public async Task SetChannelAsync(string access, string broadcasterId, string title, string? categoryId, CancellationToken ct)
    {
        var body = new JsonObject { ["title"] = title.Trim() };
        if (categoryId is not null) body["game_id"] = categoryId;
        await HelixAsync(HttpMethod.Patch, "/channels?broadcaster_id=" + Uri.EscapeDataString(broadcasterId), access, body, ct);
    }

    public async Task<string> GetStreamKeyAsync(string access, string broadcasterId, CancellationToken ct = default)
    {
        var key = Text((await HelixAsync(HttpMethod.Get, "/streams/key?broadcaster_id=" + Uri.EscapeDataString(broadcasterId), access, null, ct))?["data"]?[0] as JsonObject, "stream_key");
        return key.Length > 0 ? key : throw new InvalidOperationException("Twitch sent no stream key.");
    }

    /// <summary>The RTMP address to send to: Twitch's default ingest, without its key part.</summary>
    public async Task<string> IngestUrlAsync(CancellationToken ct)
    {
        using var response = await http.GetAsync(IngestBase + "/ingests", ct);
        var json = await ReadAsync(response, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Twitch sent no ingest list: " + Message(json));
        var ingests = (json?["ingests"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var pick = ingests.FirstOrDefault(i => i["default"] is JsonValue d && d.TryGetValue<bool>(out var b) && b) ?? ingests.FirstOrDefault()
            ?? throw new InvalidOperationException("Twitch's ingest list is empty.");
        return Text(pick, "url_template").Replace("{stream_key}", "");
    }

    private async Task<JsonObject?> HelixAsync(HttpMethod method, string path, string access, JsonObject? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, HelixBase + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        request.Headers.Add("Client-Id", clientId);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, ct);
        var json = await ReadAsync(response, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new TwitchSignInNeededException("Twitch no longer takes the sign-in: connect Twitch again.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Twitch answered {(int)response.StatusCode}: {Message(json)}");
        return json;
    }

    private async Task<(HttpStatusCode, JsonObject?)> PostFormAsync(string path, Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await http.PostAsync(IdBase + path, new FormUrlEncodedContent(form), ct);
        return (response.StatusCode, await ReadAsync(response, ct));
    }

    private static async Task<JsonObject?> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        try { return text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static TwitchTokens Tokens(JsonObject? json) => new(Text(json, "access_token"), Text(json, "refresh_token"),
        DateTimeOffset.UtcNow.AddSeconds(Int(json, "expires_in", 3600)));

    private static string Message(JsonObject? json) => Text(json, "message") is { Length: > 0 } m ? m : Text(json, "error");

    private static string Text(JsonObject? json, string name) => json?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static int Int(JsonObject? json, string name, int fallback) => json?[name] is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;
}
