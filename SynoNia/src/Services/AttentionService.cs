using H.NotifyIcon;
using SynoNia.Core.Notifications;
using SynoNia.Views;
using Notice = SynoNia.Core.Notifications.Notice;

namespace SynoNia.Services;

/// <summary>Who needs the pilot's attention: raises each notice in the ways decided for it, and
/// keeps the tray dot and the unread badge up to date.</summary>
public sealed class AttentionService
{
    private readonly AppServices _s;
    public NoticeSoundPlayer Sounds { get; }
    /// <summary>
    /// Time of the last desktop popup per source, in UTC, used for the three-second spacing.
    /// </summary>
    private readonly Dictionary<NoticeSource, DateTime> _lastPopup = new();

    public AttentionService(AppServices s)
    {
        _s = s;
        Sounds = new NoticeSoundPlayer(s);
        // Either source changing its unread state recomputes the dot and badge for both.
        s.Talkie.UnreadChanged += RefreshUnread;
        s.Discord.UnreadChanged += RefreshUnread;
    }

    /// <summary>
    /// A hidden source never lights the dot, even with unread messages.
    /// </summary>
    public bool Unread =>
        (_s.Talkie.Unread && !_s.Settings.HideTalkie) ||
        (_s.Discord.Unread && !_s.Settings.HideDiscord);

    public void RefreshUnread()
    {
        // Unread events may arrive off the UI thread, so the tray dot and badge are updated
        // through the dispatcher.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            (System.Windows.Application.Current as App)?.SetTrayDot(Unread);
            (System.Windows.Application.Current?.MainWindow as MainWindow)?.SetUnreadBadge(Unread);
        });
    }

    /// <summary>Raises a notice as a banner, a popup, a taskbar flash and a sound, as decided for
    /// it. A quiet notice, or one while Talkie is busy, makes no sound; popups of one source come
    /// at most every three seconds.</summary>
    public void Raise(Notice notice, Action onActivate, bool quiet = false)
    {
        // Folded in before anything else so a busy Talkie silences every notice, Discord ones
        // included.
        quiet |= _s.Talkie.Busy;
        if (App.IsSnapshot || System.Windows.Application.Current?.MainWindow is not MainWindow main) return; // no shell for the agent
        // Looking-at-the-window needs visible, active and not minimized; a visible but inactive
        // window still counts as not watched.
        var view = new AttentionView(main.IsVisible,
            main.IsVisible && main.IsActive && main.WindowState != System.Windows.WindowState.Minimized,
            main.ViewModel.IsLookingAt(notice.Source));

        // HQ's Talkie/Discord item one switches a whole source off with one click.
        if (notice.Source == NoticeSource.Talkie ? _s.Settings.HideTalkie : _s.Settings.HideDiscord)
            return;

        var wanted = notice.Source == NoticeSource.Talkie ? _s.Settings.TalkiePopups : _s.Settings.DiscordPopups;
        // Decide gets the popup preference as a wish; the flags it returns are what actually
        // happens.
        var ways = Attention.Decide(notice, view, wanted, quiet);

        // Talkie notices the pilot is not looking at are counted.
        if (notice.Source == NoticeSource.Talkie && (!view.WindowActive || !view.LookingAtSource))
            main.ViewModel.CountTalkieNotice();

        // An empty title falls back to "New message", e.g. "TALKIE · New message".
        var title = (notice.Source == NoticeSource.Talkie ? "TALKIE" : "DISCORD") + " · " +
            (notice.Title.Length > 0 ? notice.Title : "New message");
        if (ways.HasFlag(NoticeWays.Card))
            main.ShowNotice(new NoticeItem(notice.Source, title, notice.Body, onActivate));
        if (ways.HasFlag(NoticeWays.Toast))
        {
            var now = DateTime.UtcNow;
            // Only popups are spaced: a notice within three seconds of the last popup of its
            // source still gets its banner, flash and sound.
            if (!_lastPopup.TryGetValue(notice.Source, out var last) || now - last > TimeSpan.FromSeconds(3))
            {
                _lastPopup[notice.Source] = now;
                App.ShowPopup(title, notice.Body, onActivate);
            }
        }
        if (ways.HasFlag(NoticeWays.Flash))
            main.FlashTaskbar();
        // No sound when nothing was raised, so a notice fully suppressed by Decide stays silent
        // too.
        if (ways != NoticeWays.None && !quiet)
            Sounds.PlayForNotice();

        _s.Log.Log($"notice: {notice.Source} {notice.Kind} -> {ways}");
    }
}
