namespace SynoNia.Core.Talkie;

/// <summary>A Talkie session the site handed out for a stream key: the token the page uses, whose it is, and when it runs out.</summary>
public sealed record TalkieSession(string Token, TalkieUser User, DateTimeOffset ExpiresAt)
{
    /// <summary>A session this close to its end is fetched again rather than handed to the page.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(2);

    /// <summary>Whether the session still has more than a couple of minutes left at <paramref name="now"/>.</summary>
    public bool IsFresh(DateTimeOffset now) => ExpiresAt - now > Margin;
}
