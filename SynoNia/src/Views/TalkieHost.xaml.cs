#nullable enable
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SynoNia.Core.Talkie;
using SynoNia.Services;
using SynoNia.ViewModels;

namespace SynoNia.Views;

public partial class TalkieHost : UserControl
{
    // The page floats as a sidebar over the other pages instead of filling the view.
    public static readonly DependencyProperty SidebarProperty = DependencyProperty.Register(
        nameof(Sidebar), typeof(bool), typeof(TalkieHost),
        new PropertyMetadata(false, (d, _) => ((TalkieHost)d).SendLayout()));

    public bool Sidebar
    {
        get => (bool)GetValue(SidebarProperty);
        set => SetValue(SidebarProperty, value);
    }

    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    private bool _starting;
    // The current browser's handlers on the Talkie and stream services' events.
    private Action<string>? _onCommand;
    private Action? _onSession;
    private MainViewModel? _vm;
    private bool _hooked;
    private string _lastSent = "";
    private bool _pageReady;
    private DispatcherTimer? _gameTimer;
    /// <summary>
    /// Starts as a NUL string, which no game name matches, so the first tick always posts a status,
    /// even when no game is running ("").
    /// </summary>
    private string _lastGame = "\0";

    public TalkieHost()
    {
        InitializeComponent();
        App.Services.DiscordServers.Changed += () =>
            Dispatcher.BeginInvoke(new Action(SendDiscordServers));
        IsVisibleChanged += async (_, e) => { if ((bool)e.NewValue) await EnsureStartedAsync(); };
        ThemeService.Changed += () => Dispatcher.BeginInvoke(new Action(SendTheme));

        Loaded += (_, _) =>
        {
            // Loaded can fire again when the control is re-parented; _hooked keeps the view-model
            // handlers from being added twice.
            if (Window.GetWindow(this)?.DataContext is MainViewModel vm && !_hooked)
            {
                _hooked = true;
                _vm = vm;
                // Does nothing until the page has signed in; "ready" sends any join that is
                // waiting.
                vm.TalkieJoinRequested += _ => SendPendingJoin(); // a join arrives and the page is open
                vm.TalkieSwitchedOff += Stop;                     // switched off in Settings
            }
        };
    }

    private void SendDiscordServers()
    {
        // Every sender waits for "ready" and checks that the browser still shows the page, so
        // nothing is posted to a page that is still loading or to an outside page.
        if (!_pageReady) return;
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        try { core.PostWebMessageAsJson(TalkieMessages.DiscordServers(App.Services.DiscordServers.Servers)); }
        catch { /* too early */ }
    }

    private void SendTheme()
    {
        // The TALKIE colour follows the HQ theme.
        if (!_pageReady) return;
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        var t = ThemeService.Current;
        var json = JsonSerializer.Serialize(new
        {
            type = "theme",
            accent = t.Accent.ToLowerInvariant(),
            hover = t.AccentHover.ToLowerInvariant(),
            accent2 = t.Accent2.ToLowerInvariant(),
        });
        try { core.PostWebMessageAsJson(json); }
        catch { /* too early */ }
    }

    /// <summary>Tells the page whether it sits as a sidebar.</summary>
    private void SendLayout()
    {
        if (!_pageReady) return;
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        try { core.PostWebMessageAsJson(TalkieMessages.Layout(Sidebar)); }
        catch { /* too early */ }
    }

    private void SendPendingJoin()
    {
        if (!_pageReady) return;
        var code = _vm?.PendingTalkieJoin;
        if (code is null) return;
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        // Cleared before posting, so a code goes to the page at most once even if the post throws.
        _vm!.PendingTalkieJoin = null;
        core.PostWebMessageAsJson(TalkieMessages.Join(code));
        App.Services.Log.Log("talkie: invite code handed to the page");
    }

    private async Task EnsureStartedAsync()
    {
        // Called on every visibility change; starts at most one browser at a time, and never
        // starts again while one is open.
        if (_web != null || _starting) return;
        if (App.IsSnapshot)
        {
            PlaceholderText.Text = "The Talkie page opens here (not rendered in a snapshot).";
            return;
        }
        _starting = true;
        Microsoft.Web.WebView2.Wpf.WebView2? web = null;
        try
        {
            // Own, fixed data folder in the app's data directory so the embedded browser never interferes
            // with another webview on the machine.
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
            };
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: new SynoNia.Core.Storage.DataLayout(App.DataDir).TalkieBrowser,
                options: options);

            web = new Microsoft.Web.WebView2.Wpf.WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x0F, 0x13, 0x18),
            };
            Host.Children.Add(web);
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;

            var settings = core.Settings;
            // F12 would open DevTools.
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreHostObjectsAllowed = false;

            core.NavigationStarting += (_, e) =>
            {
                // The HQ desktop never leaves its own page. An outside link opens in the real browser.
                if (TalkieOrigin.IsTalkiePage(e.Uri))
                {
                    // A navigation means the page restarted: sign in again from the top when it is ready.
                    _pageReady = false;
                    App.Services.Talkie.PageIsLive = false;
                    App.Services.Talkie.SetVoice(null);
                    return;
                }
                // Every other navigation is cancelled. Only one the user started opens outside; a
                // redirect started by a script just stops.
                e.Cancel = true;
                if (e.IsUserInitiated) OpenOutside(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Popups never open inside the app.
                e.Handled = true;
                OpenOutside(e.Uri);
            };
            core.PermissionRequested += (_, e) =>
            {
                // Only the microphone is ever allowed (a voice room) and only from our own page.
                bool allow = e.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone
                             && TalkieOrigin.MayUseMicrophone(e.Uri, core.Source);
                e.State = allow
                    ? Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow
                    : Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                // Not stored, so each request is decided again.
                e.SavesInProfile = false;
                if (e.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone)
                    App.Services.Log.Log("talkie: microphone " + (allow ? "allowed" : "refused"));
            };
            // The profile must not keep a remembered microphone decision: reset it to the default at start-up.
            try
            {
                await core.Profile.SetPermissionStateAsync(
                    Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone,
                    "https://hq.example", Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Default);
            }
            catch { /* profile not ready yet */ }
            core.DownloadStarting += (_, e) => e.Cancel = true; // nothing downloads inside the app
            core.LaunchingExternalUriScheme += (_, e) =>
            {
                e.Cancel = true; // never launch another app
                var uri = e.Uri;
                // Cancelled here, then handed to the app on the UI thread.
                Dispatcher.BeginInvoke(new Action(() => App.FollowFromPage(uri)));
            };
            core.WebMessageReceived += OnMessage;
            // The service events outlive this browser: an earlier start's handlers are taken off
            // before this one's go on, and Stop takes them off.
            App.Services.Talkie.CommandRequested -= _onCommand;
            App.Services.Talkie.CommandRequested += _onCommand = command =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checks that this handler belongs to the current browser: after Stop or a
                    // failed start, handlers from older instances still fire and must do nothing.
                    if (ReferenceEquals(_web, web) && _pageReady && TalkieOrigin.IsTalkiePage(core.Source))
                        core.PostWebMessageAsJson(TalkieMessages.VoiceCommand(command));
                }));
            // A renderer that crashes must not leave a white cell: restore the page from its own origin.
            core.ProcessFailed += (_, _) =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Reloads only the browser that is still current, and a disposed core may
                    // throw, which is ignored.
                    try { if (ReferenceEquals(_web, web)) core.Reload(); } catch { /* gone */ }
                }));
            // The stream engine signs in, out, or restores a session at start-up: tell the page.
            App.Services.Stream.Changed -= _onSession;
            App.Services.Stream.Changed += _onSession = () => Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // Skips a browser that has since been closed; only the live one answers session
                // changes.
                if (ReferenceEquals(_web, web)) await SendSessionAsync(onlyIfChanged: true);
            }));

            // Switched off while the page was starting up: close it again and stop.
            if (App.Services.Settings.HideTalkie)
            {
                Host.Children.Remove(web);
                web.Dispose();
                App.Services.Log.Log("talkie: switched off while starting, closed again");
                return;
            }

            // Set only now, so the senders never see a browser that might still be closed again
            // above.
            _web = web;
            Placeholder.Visibility = Visibility.Collapsed;
            core.Navigate("https://hq.example/talkie/");
            App.Services.Log.Log("talkie: page opened");
        }
        catch (Exception ex)
        {
            PlaceholderText.Text = "Talkie needs Microsoft's Edge WebView2 runtime, which is part of Windows 11. " +
                                   "It could not be started: " + ex.Message;
            App.Services.Log.Log("talkie: webview failed: " + ex.Message);
            // A browser that failed half-made leaves the host, so a retry does not add a second one.
            if (web != null && !ReferenceEquals(_web, web))
            {
                Host.Children.Remove(web);
                try { web.Dispose(); } catch { /* already gone */ }
            }
        }
        finally
        {
            // Runs on every path, so a failed or cancelled start can be retried the next time the
            // control becomes visible.
            _starting = false;
        }
    }

    /// <summary>Closed again from Settings: a voice room leaves, the placeholder shows again.</summary>
    public void Stop()
    {
        var web = _web;
        if (web is null) return;
        _web = null;
        App.Services.Talkie.CommandRequested -= _onCommand;
        App.Services.Stream.Changed -= _onSession;
        _pageReady = false;
        App.Services.Talkie.PageIsLive = false;
        App.Services.Talkie.SetVoice(null);
        Host.Children.Remove(web);
        try { web.Dispose(); } catch { /* already gone */ }
        Placeholder.Visibility = Visibility.Visible;
        App.Services.Log.Log("talkie: page closed (switched off in Settings)");
    }

    /// <summary>The page's SIGN OUT button: ask first, then drop the session.
    /// "switch" asks to switch to another account instead of a plain sign-out.</summary>
    private async Task SignOutFromPageAsync(bool switching)
    {
        var name = App.Services.Stream.Profile.Username;
        bool ok = switching
            ? await AppDialog.AskAsync("Switch account?",
                $"You sign out of {name} (TALKIE and the Stream tab, a voice room is left). Then sign in with the other account.",
                primaryText: "Switch account", secondaryText: "Stay")
            : await AppDialog.AskAsync("Sign out?",
                $"You sign out of {name}: TALKIE (a voice room is left) and the Stream tab. " +
                "Sign in again at any time, also with another account.",
                primaryText: "Sign out", secondaryText: "Stay signed in");
        if (!ok) return;
        await App.Services.Stream.SignOutAsync();
        App.Services.Log.Log("talkie: signed out from the page" + (switching ? " (switch account)" : ""));
    }

    private static void OpenOutside(string uri)
    {
        // Only absolute https links reach the shell; any other scheme is dropped.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* no browser */ }
        }
    }

    private async void OnMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Only our embedded page may issue these messages: check the sender origin first.
            // Untrusted origins are dropped silently.
            if (!TalkieOrigin.IsTalkiePage(e.Source)) return;
            // Null for a message that does not parse or has no known type; it is ignored.
            var msg = TalkieMessages.FromPage(e.WebMessageAsJson);
            if (msg is null) return;
            switch (msg.Type)
            {
                case "need-session":
                    // "Fresh" asks the session service for a new session instead of a cached one.
                    await SendSessionAsync(onlyIfChanged: false, fresh: msg.Fresh);
                    break;
                case "ready":
                    // The page has signed in: now the native microphone path may be used.
                    App.Services.Log.Log("talkie: page signed in");
                    // From here on the Send… methods post; the order below sends the theme,
                    // layout, a waiting invite and the servers once per page load.
                    _pageReady = true;
                    App.Services.Talkie.PageIsLive = true;  // for the tray notice ring
                    StartupClock.Mark("TALKIE ready");
                    SendTheme();
                    // The studio learns the page's browser process.
                    try
                    {
                        var wpfCore = _web?.CoreWebView2;
                        if (wpfCore is not null)
                            App.Services.Studio.TalkiePid = (int)wpfCore.BrowserProcessId;
                    }
                    catch { /* too early */ }
                    // Reset so the first tick after this sign-in posts the game status again, even
                    // if the name has not changed since the last page load.
                    _lastGame = "\0";
                    WatchTheGame();
                    SendLayout();
                    SendPendingJoin();
                    SendDiscordServers();
                    break;
                case "open-discord":
                    // The in-app DISCORD tab: a server page goes straight to that server.
                    if (msg.GuildId.Length > 0) _vm?.ShowDiscordServer(msg.GuildId);
                    else _vm?.ShowDiscord();
                    break;
                case "show-talkie":
                    _vm?.ShowTalkie();
                    break;
                case "sign-out":
                    // Any mode other than "switch" counts as a plain sign-out.
                    await SignOutFromPageAsync(switching: msg.Mode == "switch");
                    break;
                case "status":
                    // Any mode other than "busy" clears the flag.
                    App.Services.Talkie.Busy = msg.Mode == "busy";
                    break;
                case "unread":
                    App.Services.Talkie.SetUnread(msg.Unread);
                    break;
                case "voice":
                    App.Services.Talkie.SetVoice(msg);
                    break;
                case "notify":
                    // A notice without a title is dropped.
                    if (msg.Title.Length > 0)
                    {
                        // Copied to a local so the click action keeps this message's peer.
                        var peer = msg.Peer;
                        App.Services.Attention.Raise(
                            new SynoNia.Core.Notifications.Notice(
                                SynoNia.Core.Notifications.NoticeSource.Talkie,
                                TalkieMessages.NoticeKindOf(msg), msg.Title, msg.Body),
                            onActivate: () => OpenHome(peer),
                            quiet: msg.Quiet);
                    }
                    break;
                case "go-live-options":
                    // The capture sources for the New broadcast form, answered to the page.
                    if (_vm is null) break;
                    var goCore = _web?.CoreWebView2;
                    if (goCore is not null && TalkieOrigin.IsTalkiePage(goCore.Source))
                        goCore.PostWebMessageAsJson(_vm.GoLiveOptions());
                    break;
                case "go-live":
                    // Clicked in the lobby form, with the chosen capture source.
                    if (msg.Mode == "start") _vm?.QuickGoLiveAsync(msg.Capture);
                    else if (msg.Mode == "stop") _vm?.StopStreamAsync();
                    else _vm?.OpenGoLive(capture: msg.Capture);
                    break;
                case "copy":
                    if (msg.CopyText is { } text)
                        try { System.Windows.Clipboard.SetText(text); } catch { /* no clipboard right now */ }
                    break;
            }
        }
        catch (Exception ex)
        {
            // async void: any exception that escapes would reach the dispatcher, so every failure
            // is logged here instead.
            App.Services.Log.Log("talkie: message failed: " + ex.Message);
        }
    }

    /// <summary>Clicking a TALKIE notification shows the tab and opens the peer's Home on the page.</summary>
    private void OpenHome(int peer)
    {
        _vm?.ShowTalkie();
        if (!_pageReady) return;
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        try { core.PostWebMessageAsJson(TalkieMessages.OpenHome(peer)); }
        catch { /* too early */ }
    }

    /// <summary>Watches for a compatible game while the page is open: five seconds, and only a
    /// message when the answer changes (nothing == "").</summary>
    private void WatchTheGame()
    {
        // Only one timer per control; it keeps running after Stop, and the _pageReady check makes
        // its ticks do nothing.
        if (_gameTimer is not null) return;
        _gameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _gameTimer.Tick += (_, _) =>
        {
            if (!_pageReady) return;
            var core = _web?.CoreWebView2;
            if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
            string name = "";
            try { name = App.Services.Stream.RunningGameName() ?? ""; }
            catch { /* no game information */ }
            // Only changes are posted, so a game that keeps running is sent once.
            if (name == _lastGame) return;
            _lastGame = name;
            try { core.PostWebMessageAsJson(TalkieMessages.Status(name)); }
            catch { /* too early */ }
        };
        _gameTimer.Start();
    }

    /// <summary>The native sign-in form of the TALKIE tab.</summary>
    private void ShowSignIn(bool signedOut)
    {
        SignInPanel.Visibility = signedOut ? Visibility.Visible : Visibility.Collapsed;
        // The form and the browser swap places; the page keeps running behind the form.
        if (_web != null) _web.Visibility = signedOut ? Visibility.Collapsed : Visibility.Visible;
        if (!signedOut)
        {
            // Hiding the form clears the typed password and any old error.
            SignInPass.Password = "";
            SignInError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>For screenshots: shows the sign-in form without touching the browser.</summary>
    public void ShowSignInForSnapshot()
    {
        Placeholder.Visibility = Visibility.Collapsed;
        ShowSignIn(true);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        string login = SignInLogin.Text.Trim();
        string pass = SignInPass.Password;
        // The login is trimmed but the password is not, so spaces in a password are kept.
        if (login.Length == 0 || pass.Length == 0) { ShowSignInError("Fill in both fields."); return; }
        SignInButton.IsEnabled = false;
        try
        {
            await App.Services.Stream.SignInAsync(login, pass);
            SignInPass.Password = ""; // cleared once signed in
        }
        catch (Exception ex)
        {
            ShowSignInError(ex.Message);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private void ShowSignInError(string text)
    {
        // Capitalises the first letter of the service message; empty text is shown as it is.
        SignInError.Text = text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
        SignInError.Visibility = Visibility.Visible;
    }

    private void SignInPass_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Reuses the click handler, so Enter follows the same checks and disables the button too.
        if (e.Key == System.Windows.Input.Key.Enter) SignIn_Click(sender, e);
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e)
        => StrmSite.Open("#register");

    private void Forgot_Click(object sender, RoutedEventArgs e)
        => StrmSite.Open("#forgot");

    private async Task SendSessionAsync(bool onlyIfChanged, bool fresh = false)
    {
        var core = _web?.CoreWebView2;
        if (core is null || !TalkieOrigin.IsTalkiePage(core.Source)) return;
        string json;
        try
        {
            var session = await App.Services.Talkie.GetSessionAsync(fresh);
            // A missing session tells the page it is signed out and shows the native form instead
            // of the page.
            json = session is null
                ? TalkieMessages.SignedOut()
                : TalkieMessages.Session(session);
            // Signed out inside the page: TALKIE and Stream end together, show the form.
            ShowSignIn(session is null);
            if (session is null)
            {
                // Sign-out resets the same state as a navigation, and clears the unread badge too.
                _pageReady = false;
                App.Services.Talkie.PageIsLive = false;
                App.Services.Talkie.SetUnread(false);
                App.Services.Talkie.SetVoice(null);
            }
        }
        catch (SynoNia.Core.Streaming.StrmApiException ex)
        {
            json = TalkieMessages.Error(ex.Message);
        }

        // Only session-change events pass onlyIfChanged; an explicit "need-session" always
        // answers, even when the JSON is the same as the last one sent.
        if (onlyIfChanged && json == _lastSent) return;
        // Error replies are remembered too, so the same error is not posted twice in a row by
        // change events.
        _lastSent = json;
        core.PostWebMessageAsJson(json);
    }

}
