using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SynoNia.Core.Streaming;

namespace SynoNia.Core.Talkie;

/// <summary>
/// The Talkie calls on the site: a session for a stream key, the unread check, and streaming into
/// a voice room (start, state, the live list). Every call after the session takes its token as a
/// bearer. Every failure, a refused call or no answer at all, is a <see cref="StrmApiException"/>
/// carrying the HTTP status (0 when none came).
/// </summary>
/// <remarks>
/// The site's routes, under the server address:
/// <c>POST /api/talkie/session</c> {key} → {token, expiresAt, user{id, username, displayName}};
/// <c>GET /api/talkie/unread</c> → {unread};
/// <c>POST /api/talkie/channels/{id}/stream</c> → {url, secret} (a WHIP ingest);
/// <c>POST /api/talkie/channels/{id}/stream/state</c> {live};
/// <c>GET /api/talkie/live</c> → [{slug, owner, private, full}].
/// An error answers {error} with its status.
/// </remarks>
public sealed class TalkieApi(HttpClient http, string baseUrl)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _base = baseUrl.TrimEnd('/') + "/api/talkie";

    public async Task<TalkieSession> SessionAsync(string streamKey)
    {
        var answer = await SendAsync<SessionAnswer>(HttpMethod.Post, "/session", null, new { key = streamKey });
        if (answer.Token is not { Length: > 0 } token || answer.User is not { } user)
            throw new StrmApiException("The site sent no session.");
        return new TalkieSession(token, new TalkieUser(user.Id, user.Username ?? "", user.DisplayName ?? user.Username ?? ""), answer.ExpiresAt);
    }

    /// <summary>Whether anything is unread for this account.</summary>
    public async Task<bool> UnreadAsync(string token) =>
        (await SendAsync<UnreadAnswer>(HttpMethod.Get, "/unread", token)).Unread;

    /// <summary>Where to send a stream into this voice room: a WHIP address and its bearer secret.</summary>
    public async Task<IngestTarget> StreamStartAsync(string token, int channelId)
    {
        var answer = await SendAsync<IngestAnswer>(HttpMethod.Post, $"/channels/{channelId}/stream", token);
        if (answer.Url is not { Length: > 0 } url)
            throw new StrmApiException("The site sent no stream address.");
        return new IngestTarget(IngestProtocol.Whip, url, answer.Secret ?? "");
    }

    /// <summary>Tells the site that this voice room's stream started or stopped.</summary>
    public Task StreamStateAsync(string token, int channelId, bool live) =>
        SendAsync<JsonElement?>(HttpMethod.Post, $"/channels/{channelId}/stream/state", token, new { live });

    /// <summary>The live channels this account can see.</summary>
    public async Task<IReadOnlyList<LiveChannel>> LiveAsync(string token) =>
        (await SendAsync<List<LiveAnswer>>(HttpMethod.Get, "/live", token))
            .Select(c => new LiveChannel(c.Slug ?? "", c.Owner ?? "", c.Private, c.Full))
            .ToList();

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, _base + path);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new StrmApiException(ErrorText(text) ?? $"The site refused ({(int)response.StatusCode}).", (int)response.StatusCode);
            // An answer with no body (a 204) reads as an empty object.
            return JsonSerializer.Deserialize<T>(text.Length == 0 ? "{}" : text, Json)
                   ?? throw new StrmApiException("The site sent an empty answer.", (int)response.StatusCode);
        }
        catch (StrmApiException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new StrmApiException(ex is TaskCanceledException ? "The site did not answer in time." : "The site could not be reached: " + ex.Message, 0, ex);
        }
    }

    /// <summary>The site's own words for an error ({"error": "..."}), when it gave any.</summary>
    private static string? ErrorText(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    private sealed record SessionAnswer(string? Token, DateTimeOffset ExpiresAt, UserAnswer? User);
    private sealed record UserAnswer(int Id, string? Username, string? DisplayName);
    private sealed record UnreadAnswer(bool Unread);
    private sealed record IngestAnswer(string? Url, string? Secret);
    private sealed record LiveAnswer(string? Slug, string? Owner, bool Private, bool Full);
}
