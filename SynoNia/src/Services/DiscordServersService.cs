using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SynoNia.Core.Discord;
using SynoNia.Views;

namespace SynoNia.Services;

/// <summary>
/// The servers the viewer joined, and what Discord called them.
/// </summary>
/// <remarks>
/// The user logs in at Discord and allows MELVITRA HQ to see the list. MELVITRA HQ keeps the access
/// token (protected for this account), when it expires, when the list was last fetched, and
/// for each server its id, name, icon address and the icon itself, so the rail still shows
/// the icons when Discord cannot be reached.
/// </remarks>
public sealed class DiscordServersService
{
    /// <summary>
    /// DPAPI needs the same entropy to unprotect as it was given to protect, so changing this text
    /// makes every saved token unreadable and the user must connect again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MELVITRA HQ Discord servers");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Discord's client id for this app.</summary>
    private const string ClientId = "";

    /// <summary>The largest icon kept, in bytes.</summary>
    private const int MaxIconBytes = 65536;
    /// <summary>
    /// RefreshWhenOld compares the time since the last fetch with this; a fetch that fails does not
    /// move that time, so the next call tries again.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12);

    private readonly AppServices _s;
    private string _token = "";
    private DateTimeOffset _expires;
    private DateTimeOffset _refreshed;
    private List<Stored> _servers = [];

    public DiscordServersService(AppServices s)
    {
        _s = s;
        Load();
    }

    /// <summary>What the rail lists, in the order Discord keeps them.</summary>
    public IReadOnlyList<DiscordGuild> Servers => _servers.Select(g =>
        new DiscordGuild(g.Id, g.Name, g.Icon)).ToList();

    /// <summary>says how the last connect or refresh went</summary>
    public string Status { get; private set; } = "";

    /// <summary>Discord's client id; without it there is nothing to connect to.</summary>
    public static bool CanConnect => ClientId.Length > 0;

    public bool Connected => _token.Length > 0 && _expires > DateTimeOffset.UtcNow;
    public bool HasServers => _servers.Count > 0;

    public event Action? Changed;

    /// <summary>Refreshes the list when connected and at least twelve hours old.</summary>
    public void RefreshWhenOld()
    {
        // Snapshot runs neither fetch nor save; an expired token also stops here, so the old list
        // stays until the user connects again.
        if (AppServices.IsSnapshot || !Connected || DateTimeOffset.UtcNow - _refreshed < RefreshEvery)
        {
            return;
        }

        // The refresh runs without being awaited; RefreshAsync catches its own errors and reports
        // them through Status.
        _ = RefreshAsync();
    }

    /// <summary>Logs in and asks for the list.</summary>
    public async Task ConnectAsync(System.Windows.Window owner)
    {
        if (!CanConnect)
        {
            return;
        }

        // A fresh random state for each login, which the connect window is given to check against
        // the answer; 16 bytes become 32 hex characters.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var result = await DiscordConnectWindow.AskAsync(
            owner, DiscordLinks.AuthorizeUrl(ClientId, state), state);
        if (result == null)
        {
            SetStatus("Not connected: the window was closed");
            return;
        }
        if (result.Error != null)
        {
            // Only the error code is shown, cut down to letters, digits, spaces and underscores,
            // and at most 60 characters.
            SetStatus(result.Error == "access_denied"
                ? "Not connected: you did not allow it"
                : "Not connected: Discord said " + Short(result.Error));
            return;
        }

        _token = result.AccessToken;
        _expires = result.ExpiresAt;
        // The token is saved before the fetch, so a fetch that fails still leaves the user
        // connected after a restart.
        Save();
        await RefreshAsync();
    }

    /// <summary>Asks Discord again; a list that will not come is not shown as current.</summary>
    public async Task RefreshAsync()
    {
        if (!Connected)
        {
            SetStatus(HasServers ? "Connect again to see new servers" : "");
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://discord.com/api/v10/users/@me/guilds");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            request.Headers.UserAgent.ParseAdd("MELVITRA-HQ (https://app.example/x3d, 1)");

            using var response = await Http.SendAsync(request);
            // A 401 means the token no longer works: it is cleared and saved, so Connected stays
            // false until the user logs in again, while the list itself is kept.
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                _token = "";
                Save();
                SetStatus("The permission ran out: connect again to see new servers");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                SetStatus($"Discord did not give the list ({(int)response.StatusCode}); the last one stays");
                return;
            }

            // The list is only replaced once all of it has been read; any error before that leaves
            // the old list and times unchanged.
            var guilds = DiscordGuilds.Parse(await response.Content.ReadAsStringAsync());

            // addresses that did not change keep their icon, so unchanged icons are not
            // downloaded again
            var known = _servers
                .Where(g => !string.IsNullOrEmpty(g.Src))
                .DistinctBy(g => g.Src)
                .ToDictionary(g => g.Src, g => g.Icon);
            var next = new List<Stored>();
            foreach (var guild in guilds)
            {
                // The icon already kept for the same address is reused; a server without an
                // address, or whose download failed, stores an empty icon.
                var icon = guild.IconUrl.Length == 0 ? "" :
                    known.TryGetValue(guild.IconUrl, out var cached) && cached.Length > 0
                        ? cached
                        : await IconAsync(guild.IconUrl);
                next.Add(new Stored(guild.Id, guild.Name, guild.IconUrl, icon));
            }

            // The list is replaced whole, so servers that Discord no longer returns drop out and
            // the order follows Discord's answer.
            _servers = next;
            _refreshed = DateTimeOffset.UtcNow;
            Save();
            SetStatus($"{next.Count} Discord servers in Talkie's rail");
            _s.Log.Log($"discord: server list fetched ({next.Count})");
        }
        catch (Exception ex)
        {
            SetStatus("Could not reach Discord; the last list stays");
            _s.Log.Log("discord: server list failed: " + ex.GetType().Name);
        }
    }

    /// <summary>Logs out and forgets the list.</summary>
    public void Forget()
    {
        _token = "";
        _expires = default;
        _refreshed = default;
        _servers = [];
        // Deleting the file may fail; the state in memory is cleared anyway, so a file left behind
        // would be loaded at the next start.
        try { _s.Docs.Delete("discord"); } catch { }
        SetStatus("");
    }

    /// <summary>
    /// Reads one icon.
    /// </summary>
    /// <remarks>
    /// The address is checked before it is read, and so is what came back: one that is not a
    /// picture from Discord's own icon service is not kept, nor one larger than the limit.
    /// </remarks>
    private static async Task<string> IconAsync(string url)
    {
        // Only Discord's icon service is read; any other address gives an empty icon without a
        // request being sent.
        if (!url.StartsWith("https://cdn.discordapp.com/icons/", StringComparison.Ordinal))
        {
            return "";
        }
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType is not
                ("image/png" or "image/webp" or "image/jpeg"))
            {
                return "";
            }
            // The declared length rejects a large icon before its body is read; the length check
            // after reading covers a response that states no length.
            if (response.Content.Headers.ContentLength > MaxIconBytes)
            {
                return "";
            }
            var bytes = await response.Content.ReadAsByteArrayAsync();
            return bytes.Length > MaxIconBytes ? "" :
                "data:" + response.Content.Headers.ContentType.MediaType + ";base64," + Convert.ToBase64String(bytes);
        }
        catch
        {
            return "";
        }
    }

    private void SetStatus(string text)
    {
        Status = text;
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, spaces and underscores, and stops after 60 characters;
    /// "bad-request!" becomes "badrequest".
    /// </summary>
    private static string Short(string text) =>
        new(text.Where(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '_').Take(60).ToArray());

    private void Load()
    {
        try
        {
            var text = _s.Docs.Read("discord");
            if (text == null)
            {
                return;
            }
            var file = JsonSerializer.Deserialize<FileShape>(text);
            if (file == null)
            {
                return;
            }
            // a server whose id is not a Discord id is not kept
            _servers = (file.Servers ?? [])
                .Where(g => DiscordLinks.IsGuildId(g.Id))
                .ToList();
            _refreshed = file.Refreshed;
            _expires = file.Expires;
            try
            {
                // An empty stored token means not connected; anything else is base64 of DPAPI
                // output for this account, with the same entropy Save uses.
                _token = file.Token.Length == 0 ? ""
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(file.Token), Entropy, DataProtectionScope.CurrentUser));
            }
            catch
            {
                _token = ""; // DPAPI refuses another machine's; connect again rather than trust it
            }
        }
        catch
        {
            // A file that cannot be read starts with an empty list; the token and times keep
            // whatever they held before the failure.
            _servers = [];
        }
    }

    private void Save()
    {
        // A snapshot run never writes, so the file on disk stays as it was.
        if (AppServices.IsSnapshot)
        {
            return;
        }
        try
        {
            // Only the token is protected; expiry, refresh time and the server list are saved in
            // plain JSON.
            var token = _token.Length == 0 ? "" : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(_token), Entropy, DataProtectionScope.CurrentUser));
            _s.Docs.Write("discord", JsonSerializer.Serialize(
                new FileShape(token, _expires, _refreshed, _servers)));
        }
        catch (Exception ex)
        {
            _s.Log.Log("discord: could not save the server list: " + ex.GetType().Name);
        }
    }

    private sealed record Stored(
        string Id,
        string Name,
        string Src,
        string Icon);

    private sealed record FileShape(
        string Token,
        DateTimeOffset Expires,
        DateTimeOffset Refreshed,
        List<Stored> Servers);
}
