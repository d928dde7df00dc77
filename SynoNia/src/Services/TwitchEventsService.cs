using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;
using SynoNia.Streaming.Twitch;

namespace SynoNia.Services;

/// <summary>
/// Keeps a Twitch events connection open while there is something on screen that can show what it hears:
/// an alerts browser source, or a chat source. Follows, subscriptions, bits, raids and chat are handed to
/// the studio as overlay events.
///
/// The connection is only held when it is needed and only for as long as it is needed.
/// </summary>
public sealed class TwitchEventsService : IDisposable
{
    // The Twitch application id; device flow needs no secret.
    private const string ClientId = "YOUR_TWITCH_CLIENT_ID";

    private readonly AppServices _s;
    private readonly TwitchService _twitch;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private (bool Alerts, bool Chat, string UserId) _running;

    private readonly System.Net.Http.HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>What the connection is doing, or why it is not. Empty while nothing needs it.</summary>
    public string State { get; private set; } = "";
    public event Action? StateChanged;

    public TwitchEventsService(AppServices s, TwitchService twitch)
    {
        _s = s;
        _twitch = twitch;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MELVITRA-HQ/"
            + (typeof(TwitchEventsService).Assembly.GetName().Version?.ToString(3) ?? "0"));
        // Sign-in and sign-out re-check straight away instead of waiting for the next tick.
        _twitch.Changed += Check;

        // Re-checked every few seconds rather than wired to every place a source changes: cheap enough,
        // and it covers sources arriving from another scene switch or a project load without the studio
        // having to announce it.
        _timer = new Timer(_ => Check(), null, 3000, 3000);
    }

    private void Check()
    {
        try
        {
            var col = _s.Studio.Collection;
            var alerts = col.Sources.Any(x => x.Kind == SourceKind.Browser
                                              && x.Get("builtIn", "") == "alerts");
            var chat = col.Sources.Any(x => x.Kind == SourceKind.Browser
                                            && x.Get("builtIn", "") == "chat");
            var need = (alerts || chat) && _twitch.Connected && _twitch.UserId.Length > 0;
            // When no connection is needed the wanted tuple is the default, so a second pass with
            // nothing on screen matches _running and changes nothing.
            var want = need ? (alerts, chat, _twitch.UserId) : default;

            lock (_gate)
            {
                // The tuple includes the user id, so signing in as another account, or adding or
                // removing a chat or alerts source, tears the old connection down and starts a new
                // one.
                if (want == _running) return;
                // The old connection is cancelled before the new one starts, so at most one client
                // is kept running from here.
                _run?.Cancel();
                _run = null;
                _running = want;
                if (!need)
                {
                    SetState((alerts || chat)
                        ? "Connect Twitch (Go live panel) and follows, subs, bits, raids and chat show here."
                        : "");
                    return;
                }

                var cts = new CancellationTokenSource();
                _run = cts;
                var client = new TwitchEventClient(() => new System.Net.WebSockets.ClientWebSocket(), _http, ClientId,
                    ct => _twitch.AccessTokenAsync(ct), want.UserId, alerts, chat, TwitchClient.HelixBase, TwitchClient.EventSubUrl);
                client.Event += e => _s.Studio.SendOverlayEvent(e);
                client.State += s => SetState(s == "connected" ? "Listening to Twitch: alerts and chat show live." : "Twitch: " + s);
                _s.Log.Log($"twitch events: listening (alerts {alerts}, chat {chat})");
                // The client runs off the lock and the timer thread; cancellation ends quietly,
                // and any other failure only becomes the shown state until the next change in what
                // is wanted.
                _ = Task.Run(async () =>
                {
                    try { await client.RunAsync(cts.Token); } catch (OperationCanceledException) { }
                    catch (Exception ex) { SetState("Twitch events stopped: " + ex.Message); }
                });
            }
        }
        catch (Exception ex) { _s.Log.Log("twitch events: " + ex.Message); }
    }

    private void SetState(string text)
    {
        // Unchanged text raises nothing, so the timer re-checking every three seconds does not
        // flood the log or the listeners.
        if (text == State) return;
        State = text;
        if (text.Length > 0) _s.Log.Log("twitch events: " + text);
        // A failing listener must not break Check or the client's state callback.
        try { StateChanged?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        _twitch.Changed -= Check;
        _timer.Dispose();
        lock (_gate)
        {
            // Cancelling the running client before the shared HttpClient is disposed lets it stop
            // through its token.
            _run?.Cancel();
            _run = null;
        }
        _http.Dispose();
    }
}
