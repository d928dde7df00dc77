using System.Text.Json;

namespace SynoNia.Core.Discord;

/// <summary>One of the user's servers as Talkie's rail shows it; Icon is a data: address, or empty.</summary>
public sealed record DiscordGuild(string Id, string Name, string Icon);

/// <summary>Reads Discord's answer to <c>GET /users/@me/guilds</c>.</summary>
public static class DiscordGuilds
{
    /// <summary>One server as Discord lists it; IconUrl is its icon on Discord's icon service, or empty.</summary>
    public sealed record Entry(string Id, string Name, string IconUrl);

    /// <summary>
    /// The servers in Discord's order. Items without a Discord id are left out; an icon hash that
    /// is not plain letters, digits and underscores gives no icon. Throws on text that is not a
    /// JSON array.
    /// </summary>
    public static IReadOnlyList<Entry> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<Entry>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var id = Text(item, "id");
            if (!DiscordLinks.IsGuildId(id)) continue;
            var hash = Text(item, "icon");
            var icon = hash.Length > 0 && hash.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
                ? $"https://cdn.discordapp.com/icons/{id}/{hash}.png"
                : "";
            list.Add(new Entry(id, Text(item, "name"), icon));
        }
        return list;
    }

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
