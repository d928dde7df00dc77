using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SynoNia.Core.Discord;
using SynoNia.Services;
using System.Threading.Tasks;

namespace SynoNia.Views;

/// <summary>Asks Discord, in an embedded web view, for permission for Talkie to show the user's
/// servers; it takes the token the instant Discord sends it back through the redirect.</summary>
public sealed class DiscordConnectWindow : Window
{
    readonly string _url;
    readonly string _state;
    DiscordAuth? _answer;

    /// <summary>Shows the window; the task completes with the token when it closes, or null if
    /// none was received.</summary>
    public static Task<DiscordAuth?> AskAsync(Window owner, string url, string state)
    {
        // Show rather than ShowDialog: this returns at once, and the caller awaits the task
        // instead.
        var window = new DiscordConnectWindow(url, state) { Owner = owner };
        window.Show();
        return window._done.Task;
    }

    readonly TaskCompletionSource<DiscordAuth?> _done = new();

    DiscordConnectWindow(string url, string state)
    {
        _url = url;
        _state = state;
        Title = "Show my Discord servers in Talkie";
        Width = 520;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(49, 51, 56));
        // shown modeless: the caller waits on the answer, which is set when the window closes.
        Loaded += async (_, _) => await StartAsync();
        // Every way out ends here: user close, redirect or failure. _answer stays null unless the
        // redirect was seen.
        Closed += (_, _) => _done.TrySetResult(_answer);
    }

    async System.Threading.Tasks.Task StartAsync()
    {
        try
        {
            // the shared Discord web view environment
            var env = await DiscordEnvironment.GetAsync();
            // Matches the window background, so the area keeps one colour until the page paints.
            var web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 49, 51, 56) };
            Content = web;
            // CoreWebView2 is null until this completes.
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            var s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;

            core.NavigationStarting += (_, e) =>
            {
                // the redirect that carries the token: take it and close.
                if (DiscordLinks.FromRedirect(e.Uri, _state) is { } auth)
                {
                    // Cancelled so the redirect address itself is never loaded.
                    e.Cancel = true;
                    _answer = auth;
                    // Deferred so the window does not close from inside the web view's own event.
                    Dispatcher.BeginInvoke(Close);
                    return;
                }
                // anything else that is not Discord stays out: this window is not a browser
                if (!DiscordLinks.StaysInside(e.Uri)) e.Cancel = true;
            };
            // Handled without a new window supplied means pop-ups never open.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            // every permission request is denied, and not remembered.
            core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; };
            // Navigates only after the handlers are attached, so the first navigation is checked
            // too.
            core.Navigate(_url);
        }
        catch (Exception ex)
        {
            App.Services.Log.Log("discord: permission window failed: " + ex.Message);
            // Closing completes the task with null.
            Close();
        }
    }
}
