using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;

namespace SynoNia.Core.Streaming;

/// <summary>
/// Twitch's EventSub over a websocket: connects, subscribes on the welcome to what is asked for
/// (alerts, chat), hands every notification on as an <see cref="Event"/>, follows a reconnect
/// request to the new address, and starts over when the keepalives stop.
/// </summary>
public sealed class TwitchEventClient(Func<ClientWebSocket> socket, HttpClient http, string clientId,
    Func<CancellationToken, Task<string>> token, string userId, bool alerts, bool chat,
    string helixBase, string socketUrl)
{
    public event Action<TwitchEvent>? Event;

    /// <summary>"connected" once subscribed; otherwise what is going on, in words.</summary>
    public event Action<string>? State;

    /// <summary>Runs until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var url = socketUrl;
        var subscribe = true;
        var wait = 1;
        while (!ct.IsCancellationRequested)
        {
            string? next;
            try
            {
                next = await SessionAsync(url, subscribe, ct);
                wait = 1;
            }
            catch (Exception e) when (!ct.IsCancellationRequested && e is WebSocketException or IOException or HttpRequestException or TimeoutException or OperationCanceledException)
            {
                State?.Invoke("connection lost (" + e.Message + "), connecting again");
                next = null;
            }
            // A reconnect request keeps the subscriptions: the new socket inherits them.
            subscribe = next is null;
            url = next ?? socketUrl;
            if (next is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(wait), ct);
                wait = Math.Min(wait * 2, 30);
            }
        }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>One socket's life; returns the address to move to on a reconnect request, else null.</summary>
    private async Task<string?> SessionAsync(string url, bool subscribe, CancellationToken ct)
    {
        using var ws = socket();
        await ws.ConnectAsync(new Uri(url), ct);
        // Until the welcome says otherwise, ten seconds without a frame counts as lost.
        var keepalive = TimeSpan.FromSeconds(10);
        while (true)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(keepalive + TimeSpan.FromSeconds(5));
            string frame;
            try { frame = await ReceiveAsync(ws, timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("no keepalive from Twitch");
            }
            if (frame.Length == 0) throw new WebSocketException("Twitch closed the connection");

            switch (EventSubParser.Parse(frame))
            {
                case Welcome welcome:
                    keepalive = TimeSpan.FromSeconds(Math.Max(1, welcome.KeepaliveSeconds));
                    if (subscribe) await SubscribeAsync(welcome.SessionId, ct);
                    State?.Invoke("connected");
                    break;
                case Notification { Event: { } e }:
                    Event?.Invoke(e);
                    break;
                case Reconnect reconnect when reconnect.Url.Length > 0:
                    return reconnect.Url;
                case Revocation revocation:
                    State?.Invoke($"Twitch stopped sending {revocation.Type} ({revocation.Status})");
                    break;
            }
        }
    }

    private async Task SubscribeAsync(string sessionId, CancellationToken ct)
    {
        var access = await token(ct);
        foreach (var (type, version, condition) in EventSubSubscriptions.For(userId, alerts, chat))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, helixBase.TrimEnd('/') + "/eventsub/subscriptions");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            request.Headers.Add("Client-Id", clientId);
            request.Content = new StringContent(EventSubSubscriptions.Body(type, version, condition, sessionId), Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                State?.Invoke($"{type} not available ({(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)})");
        }
    }

    /// <summary>One whole text frame; "" when the socket closed.</summary>
    private static async Task<string> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return "";
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }
}
