using System.Text.RegularExpressions;
using SynoNia.Core.Notifications;

namespace SynoNia.Core.Discord;

/// <summary>Sorts the popup alerts Discord's web page raises.</summary>
public static partial class DiscordPopups
{
    /// <summary>Discord's own advertising: Nitro, Quests, the Shop, Boosts and gifts.</summary>
    public static bool IsPromo(string heading) => Promo().IsMatch(heading);

    /// <summary>
    /// A call is a call; Discord speaking for itself (a heading that is just "Discord" or starts
    /// with "Discord:") is information; everything else is a message from someone.
    /// </summary>
    public static NoticeKind KindOf(string heading)
    {
        var h = heading.Trim();
        if (Call().IsMatch(h)) return NoticeKind.Call;
        if (h.Equals("Discord", StringComparison.OrdinalIgnoreCase) || h.StartsWith("Discord:", StringComparison.OrdinalIgnoreCase))
            return NoticeKind.Info;
        return NoticeKind.Message;
    }

    [GeneratedRegex(@"\b(nitro|quests?|shop|boost(s|ing)?|gifts?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Promo();

    [GeneratedRegex(@"\b(incoming (video )?call|is calling|calling you)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Call();
}
