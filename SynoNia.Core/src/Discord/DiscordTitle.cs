namespace SynoNia.Core.Discord;

/// <summary>Reads the unread state from the title of Discord's web page.</summary>
public static class DiscordTitle
{
    /// <summary>
    /// "(3) Discord | …" is three unread mentions or direct messages; "• Discord | …" is unread
    /// messages without a mention; anything else is nothing unread.
    /// </summary>
    public static (int Count, bool Unread) Read(string? title)
    {
        var t = (title ?? "").TrimStart();
        var count = 0;
        if (t.StartsWith('('))
        {
            var close = t.IndexOf(')');
            if (close > 1 && int.TryParse(t.AsSpan(1, close - 1).TrimEnd('+'), out var n) && n > 0)
            {
                count = n;
                t = t[(close + 1)..].TrimStart();
            }
        }
        return (count, count > 0 || t.StartsWith('•'));
    }
}
