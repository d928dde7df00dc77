/*
 * Tests the pure helpers behind the embedded Discord page. They decide which addresses stay inside
 * and may use devices, read the sign-in redirect, and count unread messages from the window title.
 * They also turn the hide list into CSS and hotkeys into DevTools key events. Each works on
 * strings and values, so no browser is involved.
 */
using System.Text.Json;
using SynoNia.Core.Discord;
using SynoNia.Core.Talkie;

namespace SynoNia.Tests;

public class DiscordTests
{
    /// <summary>
    /// Only https with the discord.com host and no port passes, in any letter case. Lookalike
    /// hosts, the host in a query, no scheme or null all fail, and both checks agree on every case.
    /// </summary>
    [Theory]
    [InlineData("https://discord.com/channels/@me", true)]
    [InlineData("https://DISCORD.com/app", true)]
    [InlineData("https://discord.com", true)]                    // an origin, as WebView2 gives it
    [InlineData("http://discord.com/app", false)]
    [InlineData("https://discord.com:8443/app", false)]
    [InlineData("https://discord.com.example.net/app", false)]
    [InlineData("https://example.net/?discord.com", false)]
    [InlineData("discord.com/app", false)]
    [InlineData(null, false)]
    public void Only_https_discord_com_stays_inside_and_may_use_devices(string? url, bool inside)
    {
        Assert.Equal(inside, DiscordLinks.StaysInside(url));
        Assert.Equal(inside, DiscordLinks.MayUseDevice(url));
    }

    [Fact]
    public void The_redirect_gives_the_token_only_with_the_state_this_request_sent()
    {
        // The token sits in the fragment, and %2B decodes to +. An expires_in of 604800 seconds is
        // seven days, hence the range.
        var uri = DiscordLinks.RedirectUri + "#token_type=Bearer&access_token=abc%2B1&expires_in=604800&scope=guilds&state=s1";

        var auth = DiscordLinks.FromRedirect(uri, "s1");
        Assert.NotNull(auth);
        Assert.Equal("abc+1", auth.AccessToken);
        Assert.Null(auth.Error);
        Assert.InRange(auth.ExpiresAt, DateTimeOffset.UtcNow.AddDays(6.9), DateTimeOffset.UtcNow.AddDays(7.1));

        // A state other than the one sent, or a fragment on an address other than RedirectUri,
        // yields null. A denial with the right state comes back as an Error.
        Assert.Null(DiscordLinks.FromRedirect(uri, "other"));
        Assert.Null(DiscordLinks.FromRedirect("https://discord.com/app#access_token=abc&state=s1", "s1"));
        Assert.Equal("access_denied", DiscordLinks.FromRedirect(DiscordLinks.RedirectUri + "#error=access_denied&state=s1", "s1")?.Error);
    }

    /// <summary>
    /// A leading number in parentheses is the count, and a bullet marks unread without one. A title
    /// with neither, or with a non-number, reads as none.
    /// </summary>
    [Theory]
    [InlineData("(3) Discord | #general | Friends", 3, true)]
    [InlineData("• Discord | Friends", 0, true)]
    [InlineData("(12) • Discord | Friends", 12, true)]
    [InlineData("Discord | Friends", 0, false)]
    [InlineData("(x) Discord", 0, false)]
    [InlineData("", 0, false)]
    public void Title_gives_the_unread_count(string title, int count, bool unread) =>
        Assert.Equal((count, unread), DiscordTitle.Read(title));

    [Fact]
    public void Counter_reports_only_rises_and_a_popup_near_the_rise_covers_it()
    {
        var counter = new DiscordUnreadCounter();
        // Update returns how far the count rose since the last value: 2 from 0, nothing for the
        // same count or a drop, then 3 when 1 goes to 4, because the drop lowered the base.
        Assert.Equal(2, counter.Update(2));
        Assert.Equal(0, counter.Update(2));
        Assert.Equal(0, counter.Update(1));
        Assert.Equal(3, counter.Update(4));

        var at = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // ShowForRise takes the rise time and the last popup time. No popup, or one a minute
        // earlier, means show; a popup 2 seconds after or 1 second before covers the rise.
        Assert.True(DiscordUnreadCounter.ShowForRise(at, null));
        Assert.False(DiscordUnreadCounter.ShowForRise(at, at.AddSeconds(2)));
        Assert.False(DiscordUnreadCounter.ShowForRise(at, at.AddSeconds(-1)));
        Assert.True(DiscordUnreadCounter.ShowForRise(at, at.AddMinutes(-1)));
    }

    [Fact]
    public void Hide_list_keeps_selectors_and_refuses_lines_with_braces()
    {
        // Comment and blank lines are dropped, selectors are trimmed, and a line with braces is
        // refused whole. Both CRLF and LF endings are read.
        var list = DiscordHideList.Parse("# comment\r\n\r\n  [class*=\"notice_\"]  \r\nbody{} * {display:block}\r\nbutton[aria-label=\"Send a gift\"]\n");
        Assert.Equal(["[class*=\"notice_\"]", "button[aria-label=\"Send a gift\"]"], list);
        Assert.Equal("[class*=\"notice_\"] { display: none !important; }\nbutton[aria-label=\"Send a gift\"] { display: none !important; }",
            DiscordHideList.ToCss(list));
    }

    /// <summary>
    /// Win32 hotkey bits are Alt 1, Ctrl 2, Shift 4, Win 8, while DevTools uses Alt 1, Ctrl 2, Meta
    /// 4, Shift 8. So Ctrl+Shift becomes 2|8 and Win becomes 4.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+M", 2 | 8, "M", "KeyM", 0x4D)]
    [InlineData("Win+F5", 4, "F5", "F5", 0x74)]
    [InlineData("Alt+NumPad3", 1, "3", "Numpad3", 0x63)]
    [InlineData("Ctrl+Alt+Shift+Win+Home", 1 | 2 | 4 | 8, "Home", "Home", 0x24)]
    public void Keys_turn_win32_modifiers_into_devtools_bits(string hotkey, int modifiers, string key, string code, int vk)
    {
        var press = DiscordKeys.ForHotkey(Hotkey.Parse(hotkey)!);
        Assert.Equal(new CdpKey(key, code, vk, modifiers), press);

        // The event JSON carries the type, the modifier bits and the virtual key code.
        using var sent = JsonDocument.Parse(DiscordKeys.Event("rawKeyDown", press));
        Assert.Equal("rawKeyDown", sent.RootElement.GetProperty("type").GetString());
        Assert.Equal(modifiers, sent.RootElement.GetProperty("modifiers").GetInt32());
        Assert.Equal(vk, sent.RootElement.GetProperty("windowsVirtualKeyCode").GetInt32());
    }
}
