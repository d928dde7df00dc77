using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using SynoNia.Core.Streaming;
using SynoNia.Streaming;
using SynoNia.Streaming.Twitch;

namespace SynoNia.Services;

/// <summary>
/// Twitch's side of streaming: sign-in, tokens, the channel's title and category, and where to send a stream.
///
/// A go-live has to fetch its stream key and ingest point from Twitch each time.
///
/// Sign-in is device code. The browser is opened on the page with the code, and the user approves it there.
/// </summary>
public sealed class TwitchService
{
    private const string ClientId = "YOUR_TWITCH_CLIENT_ID";

    private readonly AppServices _s;
    private readonly StreamService _stream;
    private readonly TwitchClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TwitchService(AppServices s, StreamService stream)
    {
        _s = s;
        _stream = stream;
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MELVITRA-HQ/" + (typeof(TwitchService).Assembly.GetName().Version?.ToString(3) ?? "0"));
        _client = new TwitchClient(http, ClientId);
    }

    private StreamProfile P => _stream.Profile;

    public bool Connected => P.TwitchEnc.Length > 0;
    public string Name => P.TwitchName.Length > 0 ? P.TwitchName : P.TwitchLogin;
    public string ChannelUrl => "https://www.twitch.tv/" + P.TwitchLogin;

    /// <summary>
    /// The broadcaster this signed-in account owns, which the chat and alert connections need to be told
    /// about on top of their own token. Empty until a sign-in has been made here.
    /// </summary>
    public string UserId => P.TwitchUserId;

    /// <summary>The current good token, refreshing it when it is near. For the chat and alert connections.</summary>
    internal Task<string> AccessTokenAsync(CancellationToken ct) => AccessAsync(ct);

    public event Action? Changed;

    /// <summary>
    /// Opens a browser on Twitch's own approval page and polls until it is answered or the code runs out.
    /// Throws with a sentence when it does not succeed.
    /// </summary>
    public async Task ConnectAsync(Action<TwitchDeviceCode> show, CancellationToken ct)
    {
        var code = await _client.StartDeviceAsync(ct);
        show(code);
        try
        {
            Process.Start(new ProcessStartInfo(code.VerificationUri) { UseShellExecute = true });
        }
        catch { /* the code and the address are still on screen to use */ }

        var wait = code.Interval;
        var until = DateTimeOffset.UtcNow.AddSeconds(code.ExpiresIn);
        while (DateTimeOffset.UtcNow < until)
        {
            // The wait comes before the first poll, so Twitch is not asked before the first
            // interval has passed.
            await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            var poll = await _client.PollDeviceAsync(code, ct);
            switch (poll.State)
            {
                case DevicePollState.Pending:
                    continue;
                case DevicePollState.SlowDown:
                    // A slow-down answer lengthens every later wait by five seconds, for example 5
                    // then 10 then 15, and it never shrinks back.
                    wait += 5;
                    continue;
                case DevicePollState.Expired:
                    throw new InvalidOperationException("The code ran out before it was typed in. Try again.");
                case DevicePollState.Refused:
                    throw new InvalidOperationException("Twitch says the connection was refused.");
                default:
                    throw new InvalidOperationException("Twitch did not accept the sign-in: " + poll.Message);
                // Tokens are kept only after the user lookup succeeds, so a failed lookup leaves
                // no half-signed-in profile.
                case DevicePollState.Authorized:
                    var u = await _client.GetUserAsync(poll.Tokens!.AccessToken, ct);
                    Keep(poll.Tokens);
                    P.TwitchUserId = u.Id;
                    P.TwitchLogin = u.Login;
                    P.TwitchName = u.DisplayName;
                    _stream.Save();
                    _s.Log.Log("twitch: connected as " + u.Login);
                    Changed?.Invoke();
                    return;
            }
        }
        // Reached when the time given by ExpiresIn runs out while answers are still pending.
        throw new InvalidOperationException("The code ran out before it was typed in. Try again.");
    }

    public async Task DisconnectAsync()
    {
        var held = Load();
        if (held is not null)
        {
            // Both tokens are revoked before local data is cleared. A revoke that fails, offline or
            // on a token Twitch refuses, is only logged: the account is forgotten here either way.
            try
            {
                await _client.RevokeAsync(held.RefreshToken, default);
                await _client.RevokeAsync(held.AccessToken, default);
            }
            catch (Exception ex)
            {
                _s.Log.Log("twitch: sign-in not cancelled at Twitch: " + ex.Message);
            }
        }
        P.TwitchEnc = "";
        P.TwitchUserId = "";
        P.TwitchLogin = "";
        P.TwitchName = "";
        _stream.Save();
        _s.Log.Log("twitch: disconnected");
        Changed?.Invoke();
    }

    /// <summary>
    /// One good access token, refreshed when it is close to running out. Serialised, because two things going
    /// live at once would otherwise both spend the same refresh and one of them would be left holding a token
    /// Twitch had already replaced.
    /// </summary>
    private async Task<string> AccessAsync(CancellationToken ct)
    {
        // Everything below, including the refresh call, runs under the gate, so a second caller
        // waits and then reads the token the first one stored.
        await _gate.WaitAsync(ct);
        try
        {
            var held = Load()
                ?? throw new TwitchSignInNeededException("Connect your Twitch account first.");
            // A token with more than five minutes left is used as is; at five minutes or less it
            // is refreshed, so a go-live does not start on one about to run out.
            if (held.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(5)) return held.AccessToken;

            try
            {
                var fresh = await _client.RefreshAsync(held.RefreshToken, ct);
                Keep(fresh);
                _stream.Save();
                return fresh.AccessToken;
            }
            catch (TwitchSignInNeededException)
            {
                // Only the tokens are cleared here, so Connected turns false while UserId and the
                // names remain until the next sign-in or sign-out.
                P.TwitchEnc = "";
                _stream.Save();
                Changed?.Invoke();
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// What a go-live needs from Twitch: the channel's title and category set first, then the stream key
    /// and the ingest server for that channel.
    ///
    /// The title and category go first so that what the panel shows when the stream starts is what was asked
    /// for, rather than whatever the channel happened to be set to before it.
    /// </summary>
    public async Task<IngestTarget> PrepareAsync(string title, string game, bool setChannel = true, CancellationToken ct = default)
    {
        var access = await AccessAsync(ct);
        if (setChannel)
        {
            try
            {
                var categoryId = await _client.FindCategoryAsync(access, game, ct);
                await _client.SetChannelAsync(access, P.TwitchUserId, title, categoryId, ct);
            }
            catch (TwitchSignInNeededException)
            {
                // Sign-in trouble must stop the go-live; any other failure to set title or
                // category is only logged and the go-live continues.
                throw;
            }
            catch (Exception ex)
            {
                _s.Log.Log("twitch: title/category not set: " + ex.Message);
            }
        }
        // The key and ingest address are fetched each time and never stored.
        var key = await _client.GetStreamKeyAsync(access, P.TwitchUserId, ct);
        var url = await _client.IngestUrlAsync(ct);
        return new IngestTarget(IngestProtocol.Rtmp, url, key);
    }

    /// <summary>Asks Twitch for the enhanced broadcasting configuration that matches what is wished for.</summary>
    public async Task<TwitchEnhanced.Config> EnhancedConfigAsync(TwitchEnhanced.Wish wish, CancellationToken ct = default)
    {
        var access = await AccessAsync(ct);
        // Twitch's request is authenticated with the stream key, as Probe and BandwidthTest send it.
        var key = await _client.GetStreamKeyAsync(access, P.TwitchUserId, ct);
        // A separate client with the same timeout and user agent as the shared one, disposed when
        // the call ends.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MELVITRA-HQ/" + (typeof(TwitchService).Assembly.GetName().Version?.ToString(3) ?? "0"));
        var (config, _) = await TwitchEnhancedClient.AskAsync(http, key, wish, ct);
        return config;
    }

    private void Keep(TwitchTokens t) =>
        P.TwitchEnc = StreamStore.Protect(JsonSerializer.Serialize(t));

    private TwitchTokens? Load()
    {
        var plain = StreamStore.Unprotect(P.TwitchEnc);
        // Empty unprotected text, such as after sign-out, means no tokens are held.
        if (plain.Length == 0) return null;
        // Tokens that cannot be read count as not signed in, which makes AccessAsync ask for a new
        // sign-in.
        try { return JsonSerializer.Deserialize<TwitchTokens>(plain); }
        catch { return null; }
    }
}
