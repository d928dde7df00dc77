using System.Text.Json;

namespace SynoNia.Core.Games.Scanning;

/// <summary>
/// Portrait box art (600×900) from Steam: the copy Steam keeps in its appcache/librarycache, else
/// the store's CDN. Pictures are saved in the art folder as steam_&lt;app id&gt;.jpg. A game without
/// an app id is looked up by name in the store search.
/// </summary>
public sealed class SteamArt(string artDir, HttpClient? http)
{
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>The app id of the store search's hit named like <paramref name="name"/> (letters and
    /// digits compared); null when none is.</summary>
    public async Task<int?> FindAppIdAsync(string name)
    {
        var wanted = ExeResolver.Squash(name);
        if (wanted.Length == 0) return null;
        var json = await _http.GetStringAsync(
            "https://store.steampowered.com/api/storesearch/?l=english&cc=US&term=" + Uri.EscapeDataString(name));
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return null;
        foreach (var item in items.EnumerateArray())
        {
            if (item.TryGetProperty("name", out var hit) && ExeResolver.Squash(hit.GetString() ?? "") == wanted
                && item.TryGetProperty("id", out var id) && id.TryGetInt32(out var appId))
                return appId;
        }
        return null;
    }

    /// <summary>The picture's path in the art folder; null when neither Steam's cache nor the CDN has one.</summary>
    public async Task<string?> GetPortraitAsync(int appId, string steamRoot)
    {
        Directory.CreateDirectory(artDir);
        var target = Path.Combine(artDir, $"steam_{appId}.jpg");

        if (steamRoot.Length > 0)
        {
            var cache = Path.Combine(steamRoot, "appcache", "librarycache");
            // Older Steam keeps <id>_library_600x900.jpg; newer a folder per app.
            foreach (var local in new[] { Path.Combine(cache, $"{appId}_library_600x900.jpg"), Path.Combine(cache, $"{appId}", "library_600x900.jpg") })
            {
                if (!File.Exists(local)) continue;
                File.Copy(local, target, true);
                return target;
            }
        }

        using var res = await _http.GetAsync($"https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/{appId}/library_600x900.jpg");
        if (!res.IsSuccessStatusCode) return null;
        var bytes = await res.Content.ReadAsByteArrayAsync();
        // Anything under 1000 bytes is taken as no picture.
        if (bytes.Length < 1000) return null;
        await File.WriteAllBytesAsync(target, bytes);
        return target;
    }
}
