using System.Globalization;

namespace SynoNia.Core.Games;

/// <summary>What Steam counted for one app: minutes played and when it was last played.</summary>
public sealed record SteamPlay(int Minutes, DateTimeOffset? LastPlayed);

/// <summary>
/// The play time Steam keeps per user in userdata/&lt;user&gt;/config/localconfig.vdf, under
/// UserLocalConfigStore/Software/Valve/Steam/apps/&lt;app id&gt; ("Playtime" in minutes,
/// "LastPlayed" in Unix seconds). With several users on the machine the most is taken.
/// </summary>
public static class SteamPlaytime
{
    public static IReadOnlyDictionary<int, SteamPlay> Read(string steamRoot)
    {
        var played = new Dictionary<int, SteamPlay>();
        var userdata = Path.Combine(steamRoot, "userdata");
        if (steamRoot.Length == 0 || !Directory.Exists(userdata)) return played;

        foreach (var user in Directory.EnumerateDirectories(userdata))
        {
            var file = Path.Combine(user, "config", "localconfig.vdf");
            if (!File.Exists(file)) continue;
            var apps = SteamVdf.Load(file).Child("Software").Child("Valve").Child("Steam").Child("apps");
            if (apps is null) continue;
            foreach (var app in apps.Children)
            {
                if (!int.TryParse(app.Name, out var id)) continue;
                int.TryParse(app.Text("Playtime"), out var minutes);
                DateTimeOffset? last = long.TryParse(app.Text("LastPlayed"), out var seconds) && seconds > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime()
                    : null;
                if (minutes <= 0 && last is null) continue;
                if (played.TryGetValue(id, out var seen))
                {
                    minutes = Math.Max(minutes, seen.Minutes);
                    if (seen.LastPlayed > last || last is null) last = seen.LastPlayed;
                }
                played[id] = new SteamPlay(minutes, last);
            }
        }
        return played;
    }

    /// <summary>Minutes as the hours shown on a card: "45 min", "1.5 h", "33 h".</summary>
    public static string Hours(int minutes) =>
        minutes < 60 ? $"{minutes} min"
        : minutes < 600 ? (minutes / 60.0).ToString("0.#", CultureInfo.CurrentCulture) + " h"
        : $"{minutes / 60} h";
}
