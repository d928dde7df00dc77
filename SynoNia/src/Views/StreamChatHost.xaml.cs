/*
 * Hosts Twitch chat in an embedded browser that is built once, when first needed, and then pointed
 * at the popout chat page of a resolved channel. Loading the control or making it visible runs
 * CheckAndStartAsync, which either shows the no-channel card or passes the channel to
 * EnsureStartedAsync. NavigateToChannelAsync does the same for a channel typed into the card, and
 * that channel then takes priority over the saved ones. The _web and _starting fields are shared
 * state: creation runs only while both show no browser.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SynoNia.Core.Storage;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>
/// Docked Twitch chat: a WebView2 on the Twitch chat popout for the channel. When no channel is
/// set, a small card lets the user type one in and connect.
/// </summary>
public partial class StreamChatHost : UserControl
{
    /// <summary>
    /// Null until creation succeeds, because it is assigned only as the last step of the try block,
    /// so a half-built browser is never navigated.
    /// </summary>
    private Microsoft.Web.WebView2.Wpf.WebView2? _web;
    /// <summary>
    /// True while a creation is awaiting. A second call made in between, from Loaded or
    /// IsVisibleChanged, skips creation and, with _web still null, navigates nowhere.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Holds the channel typed this session, already trimmed. An empty value means the profile and
    /// saved names are used instead.
    /// </summary>
    private string _currentChannel = "";

    public StreamChatHost()
    {
        InitializeComponent();

        Loaded += async (_, _) => await CheckAndStartAsync();
        IsVisibleChanged += async (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Retry in case load failed while the tab was hidden.
                await CheckAndStartAsync();
            }
        };
    }

    /// <summary>
    /// Null when the control is not in a window or that window's DataContext is not a
    /// MainViewModel, and the button handlers then do nothing.
    /// </summary>
    private MainViewModel? Vm => Window.GetWindow(this)?.DataContext as MainViewModel;

    /// <summary>
    /// Resolves the channel to use: 1) the one the user typed this session, 2) the Twitch login of
    /// the stream profile, 3) the saved Twitch name.
    /// </summary>
    private string ResolvedChannel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_currentChannel))
                return _currentChannel;
            // Any exception while reading the services falls through to the empty result, so the
            // caller shows the no-channel card.
            try
            {
                // The login is the channel's address; the display name can hold letters an address cannot.
                var login = App.Services.Stream.Profile.TwitchLogin;
                if (!string.IsNullOrWhiteSpace(login))
                    return login;
                var saved = App.Services.Stream.Twitch.Name;
                if (!string.IsNullOrWhiteSpace(saved))
                    return saved;
            }
            catch { }
            return "";
        }
    }

    private async Task CheckAndStartAsync()
    {
        var chan = ResolvedChannel;
        if (string.IsNullOrWhiteSpace(chan))
        {
            NoChannelCard.Visibility = Visibility.Visible;
            Placeholder.Visibility = Visibility.Collapsed;
            ChannelBadge.Text = "No Channel";
            return;
        }
        NoChannelCard.Visibility = Visibility.Collapsed;
        ChannelBadge.Text = chan;
        await EnsureStartedAsync(chan);
    }

    /// <summary>Shows the chat of the given channel.</summary>
    public async Task NavigateToChannelAsync(string channel)
    {
        _currentChannel = channel.Trim();
        ChannelBadge.Text = _currentChannel;
        NoChannelCard.Visibility = Visibility.Collapsed;
        await EnsureStartedAsync(_currentChannel);
    }

    private async Task EnsureStartedAsync(string channel)
    {
        if (string.IsNullOrWhiteSpace(channel))
            return;

        if (_web is null && !_starting)
        {
            _starting = true;
            Microsoft.Web.WebView2.Wpf.WebView2? wv = null;
            try
            {
                var opts = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
                };
                var dataFolder = DataLayout.Current.TwitchBrowser;
                Directory.CreateDirectory(dataFolder);
                // The browser keeps its own data folder, which is created first, and the autoplay
                // flag lets the chat page play media without a click.
                var env = await CoreWebView2Environment.CreateAsync(null, dataFolder, opts);

                wv = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 14, 18, 26),
                };

                WebContainer.Children.Add(wv);
                await wv.EnsureCoreWebView2Async(env);

                var s = wv.CoreWebView2.Settings;
                s.AreDevToolsEnabled = false;
                s.AreDefaultContextMenusEnabled = true;
                s.IsStatusBarEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;

                wv.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    // Every popup is cancelled here. Only absolute http or https links are opened,
                    // in the default browser, and any other scheme is dropped.
                    e.Handled = true;
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
                        || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    {
                        return;
                    }
                    try
                    {
                        Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch { }
                };

                _web = wv;
            }
            catch (Exception ex)
            {
                // _web stays null, so the next time the control becomes visible, or Refresh is
                // clicked, creation is tried again; the failed control leaves the container first.
                if (wv != null)
                {
                    WebContainer.Children.Remove(wv);
                    try { wv.Dispose(); } catch { /* already gone */ }
                }
                PlaceholderText.Text = "Chat browser error: " + ex.Message;
                return;
            }
            finally
            {
                _starting = false;
            }
        }

        // This runs on every call once the browser exists, so a later channel just navigates the
        // same browser. The channel is lowercased into the address, so "SomeName" gives
        // /popout/somename/chat.
        if (_web?.CoreWebView2 is { } core)
        {
            Placeholder.Visibility = Visibility.Collapsed;
            var url = "https://www.twitch.tv/popout/" + channel.ToLowerInvariant() + "/chat?popout=";
            core.Navigate(url);
        }
    }

    private void SwapSides_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
            vm.ToggleDockSwapCommand.Execute(null);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A live browser only reloads its page. Otherwise the whole start, including channel
        // resolution, runs again without being awaited.
        if (_web?.CoreWebView2 is { } core)
            core.Reload();
        else
            CheckAndStartAsync();
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        // Opens the same popout address in the system browser, or does nothing when no channel
        // resolves; a failed launch is ignored.
        var chan = ResolvedChannel;
        if (!string.IsNullOrWhiteSpace(chan))
        {
            var url = "https://www.twitch.tv/popout/" + chan.ToLowerInvariant() + "/chat?popout=";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
            vm.ToggleStreamChatCommand.Execute(null);
    }

    private void ConnectChannel_Click(object sender, RoutedEventArgs e)
    {
        // Blank input is ignored, so the no-channel card stays shown.
        var typed = ChannelInput.Text.Trim();
        if (!string.IsNullOrWhiteSpace(typed))
            _ = NavigateToChannelAsync(typed);
    }

    private void ChannelInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ConnectChannel_Click(sender, e);
    }
}
