using System.Net.Http;
using SynoNia.Core.Streaming;
using SynoNia.Core.Talkie;
using SynoNia.Streaming;

namespace SynoNia.Services;

/// <summary>
/// The seam to Talkie. The tile and the streaming pages speak through this and never
/// through AppServices.
/// </summary>
public sealed class TalkieService : IDisposable
{
    private readonly AppServices _s;
    private readonly HttpClient _http;
    /// <summary>
    /// Serialises GetSessionAsync, so callers arriving together share one fetch instead of each
    /// starting one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private TalkieSession? _session;
    private string _sessionFor = "";
    private Timer? _poll;
    private DateTimeOffset _lastForced;

    public TalkieService(AppServices s)
    {
        _s = s;
        // One client for every TalkieApi built by Api(); the 10-second timeout applies to every
        // call.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Whether someone has said something since the window was last opened. The tile reads this.
    /// </summary>
    public bool Unread { get; private set; }

    public event Action? UnreadChanged;

    /// <summary>
    /// Whether Talkie is the page on screen, in which case its own polling is the truth and this
    /// one stands down so the two cannot disagree.
    /// </summary>
    public bool PageIsLive { get; set; }

    /// <summary>
    /// Whether this PC is streaming a room to Talkie rather than going live directly.
    /// </summary>
    public bool Busy { get; set; }

    /// <summary>
    /// The voice room this PC is in, or null when it is in none.
    /// </summary>
    public TalkiePageMessage? Voice { get; private set; }

    public bool InVoiceRoom => Voice?.Connected is true;

    public event Action? VoiceChanged;

    public void SetVoice(TalkiePageMessage? voice)
    {
        // A room that is not connected counts as no room.
        var v = voice is { Connected: true } ? voice : null;
        if (Equals(v, Voice)) return;
        // True only on joining, leaving or switching rooms; other changes in the same room still
        // raise VoiceChanged but are not logged.
        var enter = (v is null) != (Voice is null) || v?.Room != Voice?.Room;
        Voice = v;
        if (enter) _s.Log.Log(v is null ? "talkie: left the voice room" : $"talkie: in a voice room");
        // A throwing handler does not reach the caller.
        try { VoiceChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// A Talkie command for whichever stream is on, from anywhere that holds one. Like the rest of
    /// this class, it forwards and holds nothing.
    /// </summary>
    public void SendCommand(string command)
    {
        try { CommandRequested?.Invoke(command); } catch { }
    }

    public event Action<string>? CommandRequested;

    /// <summary>
    /// Begins checking for unread messages. Cheap to call; safe to call more than once.
    /// </summary>
    public void StartUnreadCheck()
    {
        // ??= makes later calls do nothing. The first check runs after 20 s, then every 60 s; the
        // task is discarded because CheckUnreadAsync catches its own errors.
        _poll ??= new Timer(_ => _ = CheckUnreadAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// The page reports the unreads it holds between its own ticks, so the indicator follows the
    /// page by what it already has rather than asking again.
    /// </summary>
    public void SetUnread(bool unread)
    {
        if (Unread == unread) return;
        Unread = unread;
        try { UnreadChanged?.Invoke(); } catch { }
    }

    private async Task CheckUnreadAsync()
    {
        if (PageIsLive) return;
        try
        {
            var s = await GetSessionAsync();
            // Nobody signed in reads as nothing unread.
            if (s is null) { SetUnread(false); return; }
            SetUnread(await Api().UnreadAsync(s.Token));
        }
        catch (StrmApiException e) when (e.Status == 401) { Forget(); }
        catch { /* quiet: the timer tries again */ }
    }

    /// <summary>
    /// Live Talkie's ingest for a channel. Reuses the session.
    /// </summary>
    public async Task<IngestTarget> StreamStartAsync(int channelId)
    {
        // Without a session this throws with a message meant for the user.
        var s = await GetSessionAsync() ?? throw new StrmApiException("Sign in first.");
        return await Api().StreamStartAsync(s.Token, channelId);
    }

    /// <summary>
    /// Tell Live Talkie (best effort) that a channel started or stopped streaming. A failure is
    /// logged and not surfaced.
    /// </summary>
    public async Task StreamStateAsync(int channelId, bool live)
    {
        try
        {
            if (await GetSessionAsync() is { } s)
                await Api().StreamStateAsync(s.Token, channelId, live);
        }
        catch (Exception ex) { _s.Log.Log("talkie: stream state not told: " + ex.Message); }
    }

    /// <summary>
    /// The live channels the account can see - null if there is no session.
    /// </summary>
    public async Task<IReadOnlyList<LiveChannel>?> LiveAsync()
    {
        // After a 401 this retries once with a new session; a second 401 or any other error
        // reaches the caller.
        if (await GetSessionAsync() is not { } s) return null;
        try
        {
            return await Api().LiveAsync(s.Token);
        }
        catch (StrmApiException e) when (e.Status == 401)
        {
            Forget();
            if (await GetSessionAsync() is { } s2) return await Api().LiveAsync(s2.Token);
            return null;
        }
    }

    // Built from the live profile every time, so a server changed in Settings is what the next
    // call actually uses.
    private TalkieApi Api()
    {
        var server = _s.Stream.Profile.Server;
        return new TalkieApi(_http, server.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? server : "https://talkie-server.example");
    }

    public void Dispose()
    {
        _poll?.Dispose(); _poll = null;
        _http.Dispose();
    }

    public bool SignedIn => _s.Stream.Profile.SignedIn;

    /// <summary>
    /// The session for the signed-in account, refreshing it when it is nearly spent.
    /// Null when there is nobody signed in, which is an answer and not an error.
    /// </summary>
    public async Task<TalkieSession?> GetSessionAsync(bool force = false)
    {
        await _gate.WaitAsync();
        try
        {
            var profile = _s.Stream.Profile;
            // Signing out also drops the cached session.
            if (!profile.SignedIn) { _session = null; return null; }

            // Without the guard every forced call would cost a round trip.
            if (force && DateTimeOffset.UtcNow - _lastForced > TimeSpan.FromSeconds(30))
            {
                _lastForced = DateTimeOffset.UtcNow;
                _session = null;
            }
            // A session is reused only for the same username and while fresh, so switching
            // accounts fetches a new one.
            if (_session is not null && _sessionFor == profile.Username && _session.IsFresh(DateTimeOffset.UtcNow))
                return _session;

            var key = StreamStore.Unprotect(profile.KeyEnc);
            // An empty key is answered as signed out, not as an error.
            if (key.Length == 0) { _session = null; return null; }

            _session = await Api().SessionAsync(key);
            _sessionFor = profile.Username;
            _s.Log.Log($"talkie: session for {_session.User.Username} until {_session.ExpiresAt.LocalDateTime:HH:mm}");
            return _session;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Forgets the session so the next call fetches a fresh one - the answer a 401 earns.
    /// </summary>
    public void Forget()
    {
        _session = null; _sessionFor = "";
    }
}
