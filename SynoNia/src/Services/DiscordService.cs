using SynoNia.Core.Discord;

namespace SynoNia.Services;

/// <summary>
/// Whether the Discord view is open and whether the person is in a call, for the recorder to ride.
/// </summary>
/// <remarks>
/// The call is <b>not asked of Discord</b>: it is seen from the microphone the view's browser
/// holds open and from the audio the page reports playing.
/// </remarks>
public sealed class DiscordService
{
    private readonly AppServices _s;
    private System.Threading.Timer? _timer;
    // One check at a time: a tick that finds one still running just leaves, rather than
    // queueing up behind it.
    private int _ticking;
    private bool _playing;
    private bool _soundCall;
    private bool _pretend;
    private DateTime _playingSince, _quietSince;
    private readonly object _gate = new();

    public DiscordService(AppServices s) => _s = s;

    /// <summary>whether the view has been opened in this session</summary>
    public bool Started { get; private set; }

    /// <summary>whether the person is in a call, from the microphone and the page's playing audio, checked every two seconds</summary>
    public bool InCall { get; private set; }

    /// <summary>whether someone in the call holds the microphone open - who <em>might be talking</em>, not who is talking</summary>
    public bool MicOpen { get; private set; }

    /// <summary>the process id the view's browser reported</summary>
    public int BrowserPid { get; private set; }

    /// <summary>a link that asked MELVITRA HQ to show it, waiting for the view to take it</summary>
    public string? PendingUrl { get; private set; }

    public event Action? Changed;

    /// <summary>Raised when a link should be shown in the view.</summary>
    public event Action<string>? OpenRequested;

    public bool Unread { get; private set; }
    public event Action? UnreadChanged;

    /// <summary>How many mentions are unread.</summary>
    public int Mentions { get; private set; }

    public void SetUnread((int Mentions, bool Unread) state)
    {
        if (state.Unread == Unread && state.Mentions == Mentions)
        {
            return;
        }
        Unread = state.Unread;
        Mentions = state.Mentions;
        UnreadChanged?.Invoke();
    }

    public void SetStarted(int pid)
    {
        // Only the first start makes the channel and the two-second timer; later calls update the
        // process id and raise Changed.
        var first = !Started;
        Started = true;
        BrowserPid = pid;
        _s.Studio.DiscordPid = pid;
        if (first)
        {
            _s.Studio.EnsureDiscordChannel();
            _s.Log.Log("discord: view started");
            StartupClock.Mark("DISCORD running");
            _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }
        Changed?.Invoke();
    }

    public void SetStopped()
    {
        if (!Started)
        {
            return;
        }
        Started = false;
        BrowserPid = 0;
        InCall = false;
        // A closed view plays nothing: the next start must not find a call in the old audio.
        lock (_gate)
        {
            _playing = false;
            _soundCall = false;
        }
        // The timer is disposed so no tick runs against a browser that has closed; a tick already
        // running may still finish.
        _timer?.Dispose();
        _timer = null;
        _s.Log.Log("discord: view stopped");
        // Unread and mentions go back to zero because a closed view reports nothing more.
        SetUnread((0, false));
        Changed?.Invoke();
    }

    /// <summary>
    /// Reported by the page for whether any of its audio elements is playing (its own
    /// <c>playing</c> and <c>pause</c> events).
    /// </summary>
    public void SetPlaying(bool playing)
    {
        lock (_gate)
        {
            if (_playing == playing)
            {
                return;
            }
            _playing = playing;
            if (playing)
            {
                _playingSince = DateTime.UtcNow;
            }
            else
            {
                _quietSince = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// Stands in for the web view: the app <em>says</em> there is a call, so the recorder
    /// records.
    /// </summary>
    public void PretendCall()
    {
        _pretend = true;
        Started = true;
        InCall = true;
        Changed?.Invoke();
    }

    private void Tick()
    {
        // Exchange sets the flag and returns the old value in one step, so two timer threads
        // cannot both get in.
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
        {
            return;
        }
        try
        {
            var open = false;
            // A failed microphone check counts as closed, so the tick goes on with the sound test
            // alone.
            try { open = DiscordCallWatch.MicOpen(BrowserPid); } catch { }
            bool inCall, changed;
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                // Audio counts as a call only after four seconds of playing without a break, so a
                // short notification sound does not start one.
                if (_playing && now - _playingSince >= TimeSpan.FromSeconds(4))
                {
                    _soundCall = true;
                }
                else if (!_playing && _soundCall && now - _quietSince >= TimeSpan.FromSeconds(30))
                {
                    _soundCall = false;
                }
                // PretendCall keeps this true for good: nothing shown sets _pretend back to false.
                inCall = open || _soundCall || _pretend;
                // Changed fires when the microphone state changes as well, even if InCall stays
                // the same.
                changed = inCall != InCall || open != MicOpen;
                MicOpen = open;
                InCall = inCall;
            }
            if (!changed)
            {
                return;
            }
            _s.Log.Log(inCall ? "discord: in a call (microphone " + (open ? "open)" : "closed)") : "discord: call ended");
            Changed?.Invoke();
        }
        finally
        {
            // Clearing the flag in finally means a check that throws does not stop every later
            // tick.
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>Asks the view to show a link, when the link stays inside Discord.</summary>
    /// <param name="url">the link the view must show</param>
    public void Open(string? url)
    {
        if (!DiscordLinks.StaysInside(url))
        {
            return;
        }
        // The link is kept as well as raised, so a view that is not open yet can pick it up later
        // through TakePendingUrl.
        PendingUrl = url;
        OpenRequested?.Invoke(url!);
    }

    /// <summary>Hands out the waiting link once, or Discord's app page when there is none.</summary>
    public string TakePendingUrl()
    {
        var url = PendingUrl ?? "https://discord.com/app";
        PendingUrl = null;
        return url;
    }
}
