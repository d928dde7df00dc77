namespace SynoNia.Core.Notifications;

/// <summary>The app as the user faces it - what the window amounts to while a notice lands.</summary>
public readonly record struct AttentionView(bool WindowShown, bool WindowActive, bool LookingAtSource);

/// <summary>
/// The one rule for how a notice gets attention.
///
/// Notices go through the same ways: an inline card, a pop-up on the desktop, a
/// taskbar flash. Which ways fire depends on where this notice is coming from and
/// what the window is doing right now; this decides, and nothing else does.
///
/// <para>Nothing in here counts or remembers a thing.</para>
/// </summary>
public static class Attention
{
    /// <summary>
    /// How this notice should show up, given what the window amounts to right now.
    ///
    /// <para>Out of the tray and in use, a notice from elsewhere in the app is a
    /// card. One from the pane you're looking at is a card only when it is
    /// <em>Discord</em> info; anything else from there gets nothing. Otherwise a
    /// toast goes up when pop-ups are on, plus a taskbar flash while the window is shown.
    /// </para>
    /// </summary>
    public static NoticeWays Decide(Notice notice, AttentionView view, bool popupsOn, bool quiet = false)
    {
        // A quiet notice never pops a toast: it only flashes the taskbar, and only
        // while the window is shown but not in front of the user.
        if (quiet)
            return view.WindowShown && !view.WindowActive ? NoticeWays.Flash : NoticeWays.None;

        // Only a shown and active window counts as the user being in the app; a shown but inactive
        // window falls through to toast and flash.
        if (view.WindowShown && view.WindowActive)
        {
            // A notice from somewhere the user isn't looking becomes a card.
            if (!view.LookingAtSource)
                return NoticeWays.Card;

            // Even from the pane in view, Discord info still gets a card; every other notice from
            // there gets nothing, since the user is already looking.
            return notice.Source == NoticeSource.Discord && notice.Kind == NoticeKind.Info
                ? NoticeWays.Card
                : NoticeWays.None;
        }

        // A hidden window gets at most a toast; with pop-ups off it gets nothing at all.
        var ways = popupsOn ? NoticeWays.Toast : NoticeWays.None;
        if (view.WindowShown) ways |= NoticeWays.Flash;
        return ways;
    }
}
