using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SynoNia.Core.Discord;
using SynoNia.Core.Notifications;
using SynoNia.Core.Storage;
using SynoNia.Views;

namespace SynoNia.Services;

/// <summary>
/// Discord's web app in a WebView2 inside the main window. Links that leave Discord open in
/// the default browser.
/// </summary>
public sealed class DiscordView
{
    private readonly AppServices _s;
    private HwndSource? _parking;
    private CoreWebView2Controller? _ctl;
    private Task? _starting;
    private IntPtr _slot;
    private IReadOnlyList<string> _hide;
    private bool _hideFetched;
    private string? _sheetId;
    /// <summary>One sheet update at a time, so a second one never makes a second sheet.</summary>
    private readonly SemaphoreSlim _sheetGate = new(1, 1);
    private DiscordUnreadCounter _unread = new();
    private DateTime _countFrom;
    private DateTime? _lastNotification;

    public DiscordView(AppServices s)
    {
        _s = s;
        _hide = LoadHideList();
        s.Discord.OpenRequested += url => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (_ctl?.CoreWebView2 is { } core && DiscordLinks.StaysInside(url))
            {
                core.Navigate(url);
                // Shown now: the next start opens Discord's app page, not this link again.
                _s.Discord.TakePendingUrl();
            }
        });
    }

    /// <summary>True once the page is up. Not the same as the page being open.</summary>
    public bool Running => _ctl != null;

    /// <summary>Why it could not start, shown where the view would be.</summary>
    public string? Failure { get; private set; }

    /// <summary>Fires when it starts or stops.</summary>
    public event Action? StateChanged;

    private string CachePath => new DataLayout(_s.DataDir).DiscordHideList;

    /// <summary>
    /// Starts the view once, in a hidden parking window until a slot is attached. Does nothing
    /// when the view is already starting or up.
    /// </summary>
    public Task StartAsync()
    {
        // The ??= makes every caller share one start. StartCoreAsync sets _starting back to null
        // when it fails or is switched off, so a later call tries again.
        return _starting ??= StartCoreAsync();
    }

    private async Task StartCoreAsync()
    {
        try
        {
            _parking ??= new HwndSource(new HwndSourceParameters("MelvitraDiscordParking")
            {
                WindowStyle = unchecked((int)0x80000000),
                Width = 1,
                Height = 1
            });
            // WebView2 needs a parent window. It goes straight into the slot when one is attached,
            // and into the hidden parking window otherwise.
            CoreWebView2Controller controller = await (await DiscordEnvironment.GetAsync())
                .CreateCoreWebView2ControllerAsync(_slot != IntPtr.Zero ? _slot : _parking.Handle);
            controller.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 49, 51, 56);
            // It stays hidden until Attach puts it into a visible slot.
            controller.IsVisible = false;

            CoreWebView2 core = controller.CoreWebView2;
            CoreWebView2Settings set = core.Settings;
            set.AreDevToolsEnabled = false;
            set.IsStatusBarEnabled = false;
            set.AreHostObjectsAllowed = false;
            set.IsZoomControlEnabled = true;
            set.IsPasswordAutosaveEnabled = false;
            set.IsGeneralAutofillEnabled = false;

            // Discord never opens another window: links that ask for one are taken from the
            // request and sent where they belong, in the browser or back into the page.
            core.NavigationStarting += (_, e) =>
            {
                // Only navigations the user started go to the browser. Outside redirects made by
                // script are cancelled and go nowhere.
                if (DiscordLinks.StaysInside(e.Uri)) return;
                e.Cancel = true;
                if (e.IsUserInitiated) OpenOutside(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // The request is always marked handled, so no second WebView window is ever made.
                // The link either replaces this page or opens outside.
                e.Handled = true;
                if (DiscordLinks.StaysInside(e.Uri)) core.Navigate(e.Uri);
                else OpenOutside(e.Uri);
            };
            // Requests to launch other apps are refused.
            core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) =>
            {
                bool device = e.PermissionKind is CoreWebView2PermissionKind.Microphone
                                                or CoreWebView2PermissionKind.Camera
                                                or CoreWebView2PermissionKind.Notifications;
                // Only microphone, camera and notifications can be granted, and only to an origin
                // MayUseDevice accepts. Every other kind is denied.
                e.State = device && DiscordLinks.MayUseDevice(e.Uri)
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                // The answer is not stored in the profile, so this handler decides every request
                // again.
                e.SavesInProfile = false;
            };
            core.ScreenCaptureStarting += (_, e) => e.Cancel = !DiscordLinks.MayUseDevice(core.Source);

            core.IsDocumentPlayingAudioChanged += (_, _) => _s.Discord.SetPlaying(core.IsDocumentPlayingAudio);
            core.NotificationReceived += (_, e) => ShowNotification(e);

            core.DocumentTitleChanged += (_, _) => OnTitle(core.DocumentTitle);
            core.NavigationCompleted += (_, _) =>
            {
                // A new document starts counting from zero. Rises in the next 15 seconds are
                // ignored, so a load finishing at 12:00:00 raises nothing before 12:00:15.
                _unread = new DiscordUnreadCounter();
                _countFrom = DateTime.UtcNow.AddSeconds(15);
            };

            core.DOMContentLoaded += async (_, _) =>
            {
                // The old sheet id belonged to the previous document. Clearing it makes
                // ApplySheetAsync create a new sheet.
                _sheetId = null; // a reload starts a new document
                await ApplySheetAsync(core);
            };
            core.ProcessFailed += (_, e) => Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                // A browser exit leaves this controller dead. It is closed and started again after
                // two seconds. Other failures only reload the page.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    _s.Log.Log("discord: the browser ended, starting the view again");
                    Close();
                    await Task.Delay(2000);
                    // Close cleared _starting, so this runs StartCoreAsync again rather than
                    // returning the finished task.
                    await StartAsync();
                    return;
                }
                try { core.Reload(); } catch { }
            });

            // The user may have switched it off while the view was coming up.
            if (_s.Settings.HideDiscord)
            {
                // The controller is dropped before _ctl is set, and _starting is cleared so that
                // switching back on can start it. This path returns before StateChanged fires.
                controller.Close();
                _starting = null;
                _s.Log.Log("discord: switched off while starting, closed again");
                return;
            }
            _ctl = controller;
            Failure = null;
            // A slot attached during start-up was only stored, because _ctl was still null then.
            // It is attached here.
            if (_slot != IntPtr.Zero) Attach(_slot);

            // Snapshot runs never write settings.
            if (!_s.Settings.DiscordOpenedBefore && !App.IsSnapshot)
            {
                _s.Settings.DiscordOpenedBefore = true;
                _s.SettingsStore.Save(_s.Settings);
            }
            _s.Discord.SetStarted((int)core.BrowserProcessId);
            core.Navigate(_s.Discord.TakePendingUrl());
            _ = FetchHideListAsync();
        }
        catch (Exception ex)
        {
            // Discord needs WebView2: a machine without the runtime has to say why rather
            // than take the app down.
            Failure = "Discord needs Microsoft's Edge WebView2 runtime, which is part of Windows 11. " +
                      "It could not be started: " + ex.Message;
            _s.Log.Log("discord: view failed: " + ex.Message);
            _starting = null;
        }
        // Fires after both a successful start and a failure.
        StateChanged?.Invoke();
    }

    private void Close()
    {
        // Closing may throw on a controller that is already gone. The error is swallowed so the
        // fields below are still reset.
        try { _ctl?.Close(); } catch { }
        _ctl = null;
        _starting = null;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Switched off in Settings: the page closes. It starts again when it is switched back on.
    /// </summary>
    public void Stop()
    {
        if (_ctl == null) return;
        Close();
        _s.Discord.SetStopped();
    }

    public void Attach(IntPtr slot)
    {
        _slot = slot;
        // The slot is kept even with no controller, so a start in progress creates the controller
        // in it.
        if (_ctl == null || slot == IntPtr.Zero) return;
        _ctl.ParentWindow = slot;
        Fit();
        _ctl.IsVisible = true;
    }

    public void Detach()
    {
        _slot = IntPtr.Zero;
        // Also covers a view that was never started, because _parking only exists after a start.
        if (_ctl == null || _parking == null) return;           // already shut and its controller is gone
        _ctl.IsVisible = false;
        _ctl.ParentWindow = _parking.Handle;                    // off the visible window but kept alive
    }

    public void Fit()
    {
        if (_ctl == null || _slot == IntPtr.Zero) return;
        if (!GetClientRect(_slot, out Rect r)) return;
        // Bounds are at least 1x1, so a zero-size client area, as when minimized, still gives a
        // valid rectangle.
        _ctl.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
    }

    public void WindowMoved() { try { _ctl?.NotifyParentWindowPositionChanged(); } catch { } }

    /// <summary>Gives the page the keyboard, as a click inside it would.</summary>
    public void Focus()
    {
        try
        {
            // A parked view is never given focus.
            if (_slot != IntPtr.Zero) _ctl?.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        catch { }
    }

    /// <summary>
    /// One shared client. The five seconds cover the whole request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// The list saved from the last download, or the built-in list when there is none.
    /// </summary>
    IReadOnlyList<string> LoadHideList()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                IReadOnlyList<string> cached = DiscordHideList.Parse(File.ReadAllText(CachePath));
                // A cache that is empty, unreadable or unparsable falls back to the built-in list
                // below.
                if (cached.Count > 0) return cached;
            }
        }
        catch { }
        return DiscordHideList.Parse(
            "# MELVITRA HQ hides these in Discord's web app. One CSS selector per line; lines are only ever hidden.\n" +
            "# \"Get the desktop app\" and other promo bars at the top (their download or Nitro links give them away)\n" +
            "[class*=\"notice_\"]:has(a[href*=\"/download\"])\n" +
            "[class*=\"notice_\"]:has([class*=\"platformIcon\"])\n" +
            "[class*=\"notice_\"]:has(a[href*=\"/nitro\"])\n" +
            "[class*=\"notice_\"]:has(a[href=\"/store\"])\n" +
            "[class*=\"notice_\"][class*=\"colorPremium\"]\n" +
            "# Nitro, Shop and Quests in the list on the left (the innermost list item only)\n" +
            "li:not(:has(li)):has(a[href=\"/store\"])\n" +
            "li:not(:has(li)):has(a[href=\"/shop\"])\n" +
            "li:not(:has(li)):has(a[href=\"/quest-home\"])\n" +
            "li:not(:has(li)):has(a[href^=\"/discovery/quests\"])\n" +
            "# \"Download apps\" at the bottom of the server rail\n" +
            "[data-list-item-id=\"guildsnav___app-download-button\"]\n" +
            "[class*=\"listItem_\"]:not(:has([class*=\"listItem_\"])):has([data-list-item-id=\"guildsnav___app-download-button\"])\n" +
            "# the gift button next to the message box\n" +
            "button[aria-label=\"Send a gift\"]\n" +
            "div:has(> button[aria-label=\"Send a gift\"]):not(:has(> button:not([aria-label=\"Send a gift\"])))\n" +
            "# Nitro and Quest promos\n" +
            "[class*=\"premiumPromo\" i]\n" +
            "[class*=\"questPromo\" i]\n" +
            "[class*=\"questsCard\" i]\n" +
            "# Billing and Nitro in User Settings: Nitro, Server Boost, Subscriptions, Gift Inventory, Billing (by the tab they open, or their label)\n" +
            "[role=\"tab\"][aria-controls=\"discord nitro-tab\"]\n" +
            "[role=\"tab\"][aria-controls=\"guild boosting-tab\"]\n" +
            "[role=\"tab\"][aria-controls=\"subscriptions-tab\"]\n" +
            "[role=\"tab\"][aria-controls=\"library inventory-tab\"]\n" +
            "[role=\"tab\"][aria-controls=\"billing-tab\"]\n" +
            "[data-tab-id=\"Discord Nitro\"]\n" +
            "[data-tab-id=\"Guild Boosting\"]\n" +
            "[data-tab-id=\"Subscriptions\"]\n" +
            "[data-tab-id=\"Library Inventory\"]\n" +
            "[data-tab-id=\"Billing\"]\n" +
            "[role=\"tab\"][aria-label=\"Nitro\"]\n" +
            "[role=\"tab\"][aria-label=\"Server Boost\"]\n" +
            "[role=\"tab\"][aria-label=\"Subscriptions\"]\n" +
            "[role=\"tab\"][aria-label=\"Gift Inventory\"]\n" +
            "[role=\"tab\"][aria-label=\"Billing\"]\n" +
            "# the \"Billing\" heading just above them\n" +
            "[class*=\"header\"]:has(+ [aria-controls=\"discord nitro-tab\"])\n" +
            "[class*=\"header\"]:has(+ [role=\"tab\"][aria-label=\"Nitro\"])\n" +
            "# \"Unlock with Nitro\" buttons, Nitro colour themes and the Nitro-only app icon (MELVITRA HQ has its own skins in Settings)\n" +
            "button[class*=\"shinyButton\" i]\n" +
            "button[class*=\"premium\" i]\n" +
            "[class*=\"premiumFeatureBorder\" i]\n" +
            "[class*=\"appIconSelector\" i]\n" +
            "section:has([class*=\"appIconSelector\" i])\n" +
            "[class*=\"themeSelectionGroup\" i]:has([class*=\"premium\" i])\n" +
            "# \"Custom keybinds are not supported in the browser. Download ...\" (MELVITRA HQ has its own Discord keys in Settings)\n" +
            "[class*=\"infoBox\" i]:has(a[href*=\"/download\"])\n" +
            "[class*=\"notice\" i]:has(a[href*=\"/download\"])");
    }

    /// <summary>
    /// Fetches the current list once per run. A list that is too large, empty or unchanged is
    /// ignored; a new one is saved and put in place.
    /// </summary>
    async Task FetchHideListAsync()
    {
        // The flag is set before the first await, so a second call made during the download
        // returns at once. A failed download is not retried in this run.
        if (_hideFetched || App.IsSnapshot) return;
        _hideFetched = true;
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(
                "https://valnovia.com/x3d/dl/discord-hide.txt", HttpCompletionOption.ResponseHeadersRead);
            // ContentLength can be missing. The comparison is then false, so the text length is
            // checked again after reading. The limit is 32 × 1024 = 32768.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 32 * 1024) return;
            string text = await response.Content.ReadAsStringAsync();
            if (text.Length > 32 * 1024) return;
            IReadOnlyList<string> parsed = DiscordHideList.Parse(text);
            // The same list is neither saved again nor re-applied.
            if (parsed.Count == 0 || parsed.SequenceEqual(_hide)) return;
            _hide = parsed;
            // The raw text is saved, and LoadHideList parses it again at the next start.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, text);
            _s.Log.Log($"discord: hide list from valnovia.com ({parsed.Count} rules)");
            RefreshLook();
        }
        catch (Exception ex) { _s.Log.Log("discord: hide list not fetched: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Hide rules come first, then the selected skin's CSS.
    /// </summary>
    private string SheetText => DiscordHideList.ToCss(_hide) + "\n" + DiscordSkins.Css(_s.Settings.DiscordSkin);

    /// <summary>Settings changed or a new list has arrived: the page is put straight.</summary>
    public void RefreshLook()
    {
        if (_ctl?.CoreWebView2 is { } core) _ = ApplySheetAsync(core);
    }

    /// <summary>
    /// Keeps one style sheet in the page and changes only its contents from then on.
    /// </summary>
    async Task ApplySheetAsync(CoreWebView2 core)
    {
        // The sheet only goes into Discord's own pages.
        if (!DiscordLinks.StaysInside(core.Source)) return;
        // A later update waits for the one in flight, then finds its sheet id and reuses it.
        await _sheetGate.WaitAsync();
        try
        {
            // The DOM and CSS domains are enabled only around this work. The finally block turns
            // them off whether or not it succeeded.
            await core.CallDevToolsProtocolMethodAsync("DOM.enable", "{}");
            await core.CallDevToolsProtocolMethodAsync("CSS.enable", "{}");
            string text = SheetText;
            // The existing sheet is reused. If setting its text fails, the id is dropped and a new
            // sheet is created below.
            if (_sheetId != null)
                try
                {
                    await core.CallDevToolsProtocolMethodAsync("CSS.setStyleSheetText",
                        JsonSerializer.Serialize(new { styleSheetId = _sheetId, text }));
                    return;
                }
                catch { _sheetId = null; }
            string tree = await core.CallDevToolsProtocolMethodAsync("Page.getFrameTree", "{}");
            using var t = JsonDocument.Parse(tree);
            // The sheet is made in the top frame of the page.
            string frame = t.RootElement.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
            string made = await core.CallDevToolsProtocolMethodAsync("CSS.createStyleSheet",
                JsonSerializer.Serialize(new { frameId = frame }));
            using var sheet = JsonDocument.Parse(made);
            _sheetId = sheet.RootElement.GetProperty("styleSheetId").GetString();
            await core.CallDevToolsProtocolMethodAsync("CSS.setStyleSheetText",
                JsonSerializer.Serialize(new { styleSheetId = _sheetId, text }));
            _s.Log.Log($"discord: {_hide.Count} hide rules in place" +
                       (_s.Settings.DiscordSkin.Length > 0 ? ", skin " + _s.Settings.DiscordSkin : ""));
        }
        catch (Exception ex) { _s.Log.Log("discord: style sheet not in place: " + ex.Message); }
        finally
        {
            try { await core.CallDevToolsProtocolMethodAsync("CSS.disable", "{}"); } catch { }
            try { await core.CallDevToolsProtocolMethodAsync("DOM.disable", "{}"); } catch { }
            _sheetGate.Release();
        }
    }

    /// <summary>
    /// The page's own popup alerts, raised as the app's notices with a click back to this
    /// page. Promos are left with the page that sent them.
    /// </summary>
    void ShowNotification(CoreWebView2NotificationReceivedEventArgs e)
    {
        // Handled is set before the checks, so alerts from other origins and promos show nothing
        // at all.
        e.Handled = true; // there is no system notification to defer to
        // Every alert is timed, including ignored ones, so a title rise close behind it raises no
        // second notice.
        _lastNotification = DateTime.UtcNow;
        CoreWebView2Notification n = e.Notification;
        string heading = n.Title ?? "";
        if (!DiscordLinks.MayUseDevice(e.SenderOrigin) || DiscordPopups.IsPromo(heading)) return;
        // A click opens the Discord page and tells the page its alert was clicked.
        _s.Attention.Raise(
            new Notice(NoticeSource.Discord, DiscordPopups.KindOf(heading), heading, n.Body ?? ""),
            () =>
            {
                OpenDiscordPage();
                try { n.ReportClicked(); } catch { }
            });
        try { n.ReportShown(); } catch { }
    }

    /// <summary>
    /// Passes the unread count from the page title on. A rise is held two and a half seconds
    /// and raised as a notice only when no popup came along with it.
    /// </summary>
    void OnTitle(string title)
    {
        var state = DiscordTitle.Read(title);
        _s.Discord.SetUnread(state);
        // The state is passed on every time. Only a non-zero result from Update outside the
        // start-up quiet period goes further.
        if (_unread.Update(state.Count) == 0 || DateTime.UtcNow < _countFrom) return;
        // The rise time is taken before the delay, so ShowForRise compares it with any popup that
        // arrived during the 2.5 seconds.
        var at = DateTime.UtcNow;
        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(2500);
            if (!DiscordUnreadCounter.ShowForRise(at, _lastNotification)) return;
            // The count is the one read when the title changed, not after the delay.
            _s.Attention.Raise(new Notice(NoticeSource.Discord, NoticeKind.Generic,
                "New message",
                state.Count == 1 ? "A new direct message or mention" : $"{state.Count} unread direct messages or mentions"),
                OpenDiscordPage);
        });
    }

    /// <summary>Shows the main window on its Discord page, raised.</summary>
    static void OpenDiscordPage()
    {
        (Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowDiscord();
    }

    /// <summary>Does one of Discord's own actions, named in DiscordActions; unknown ids are nothing.</summary>
    public void RunAction(string id)
    {
        DiscordAction? action = DiscordActions.Find(id);
        if (action == null) return;
        if (action.OpensDiscord)
        {
            (Application.Current as App)?.ShowMainWindow();
            Application.Current?.MainWindow?.Activate();
            OpenDiscordPage();
            return;
        }
        // Actions that have no key, or a view that is not up, do nothing.
        if (_ctl?.CoreWebView2 is not { } core || action.Key == null) return;
        _ = PressAsync(core, action.Key, down: true, up: true);
    }

    /// <summary>Holds or releases Discord's own push-to-talk key for one of its bindings.</summary>
    public void PushToTalk(SynoNia.Core.Talkie.Hotkey hotkey, bool down)
    {
        if (_ctl?.CoreWebView2 is not { } core) return;
        // Pressing sends only the down event and releasing only the up event, so the key stays
        // held in the page between the two.
        _ = PressAsync(core, DiscordKeys.ForHotkey(hotkey), down, !down);
    }

    async Task PressAsync(CoreWebView2 core, CdpKey key, bool down, bool up)
    {
        try
        {
            if (down)
            {
                // Focus emulation lets the page take keys while its window is not focused. It is
                // switched off again after the key is released.
                await core.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
                await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", DiscordKeys.Event("rawKeyDown", key));
            }
            if (up)
            {
                await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", DiscordKeys.Event("keyUp", key));
                await core.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":false}");
            }
        }
        catch (Exception ex) { _s.Log.Log("discord: key not delivered: " + ex.Message); }
    }

    public static void OpenOutside(string uri)
    {
        // Only absolute https addresses are opened. Everything else is dropped without a message.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? u) || u.Scheme != Uri.UriSchemeHttps) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Where the page currently is, for opening in the default browser instead.</summary>
    public string CurrentAddress => _ctl?.CoreWebView2?.Source ?? "https://discord.com/app";

    /// <summary>
    /// The slot's client area, used for the controller's size.
    /// </summary>
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out Rect rect);

    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }
}
