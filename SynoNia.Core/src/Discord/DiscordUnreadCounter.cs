namespace SynoNia.Core.Discord;

/// <summary>Follows the unread count in the title and tells a rise, which becomes a notice.</summary>
public sealed class DiscordUnreadCounter
{
    /// <summary>A popup this close to a rise, before or after it, already told of it.</summary>
    private static readonly TimeSpan PopupCovers = TimeSpan.FromSeconds(3);

    private int _count;

    /// <summary>How far the count rose since the last one (0 when it stayed or fell); keeps the new count.</summary>
    public int Update(int count)
    {
        var rise = Math.Max(0, count - _count);
        _count = count;
        return rise;
    }

    /// <summary>False when a popup came within a few seconds of the rise at <paramref name="at"/>.</summary>
    public static bool ShowForRise(DateTime at, DateTime? lastNotification) =>
        lastNotification is not { } last || (at - last).Duration() > PopupCovers;
}
