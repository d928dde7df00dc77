/*
 * Checks how Attention.Decide picks the ways to announce a notice from the window's state, the
 * popups setting and quiet mode.
 */
using SynoNia.Core.Notifications;

namespace SynoNia.Tests;

public class AttentionTests
{
    private static readonly Notice TalkieMessage = new(NoticeSource.Talkie, NoticeKind.Generic, "t", "b");

    /// <summary>
    /// In the worked cases, a window that is shown and active but not looked at gets only a card.
    /// An unfocused window gets a toast plus a flash, and a hidden one gets a toast only when
    /// popups are on. Quiet removes the toast and the card, leaving at most a flash.
    /// </summary>
    [Theory]
    // shown, active, looking, popups, quiet -> ways
    [InlineData(true, true, false, true, false, NoticeWays.Card)]
    [InlineData(true, true, true, true, false, NoticeWays.None)]
    [InlineData(true, false, false, true, false, NoticeWays.Toast | NoticeWays.Flash)]
    [InlineData(true, false, false, false, false, NoticeWays.Flash)]
    [InlineData(false, false, false, true, false, NoticeWays.Toast)]
    [InlineData(false, false, false, false, false, NoticeWays.None)]
    [InlineData(true, false, false, true, true, NoticeWays.Flash)]
    [InlineData(true, true, false, true, true, NoticeWays.None)]
    public void Decide_FollowsWhatTheWindowIsDoing(bool shown, bool active, bool looking, bool popups, bool quiet, NoticeWays expected) =>
        Assert.Equal(expected, Attention.Decide(TalkieMessage, new AttentionView(shown, active, looking), popups, quiet));

    [Fact]
    public void Decide_DiscordPopupInfoInViewStillGetsTheBannerCard()
    {
        var view = new AttentionView(true, true, true);
        // A Discord Info notice still gets the card while the window is being looked at, where a
        // Generic one gets nothing.
        var ways = Attention.Decide(new Notice(NoticeSource.Discord, NoticeKind.Info, "t", "b"), view, popupsOn: true);
        Assert.Equal(NoticeWays.Card, ways);
        Assert.Equal(NoticeWays.None, Attention.Decide(new Notice(NoticeSource.Discord, NoticeKind.Generic, "t", "b"), view, true));
    }
}
