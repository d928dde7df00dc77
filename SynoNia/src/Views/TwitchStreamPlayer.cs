using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace SynoNia.Views;

/// <summary>
/// The channel's live stream as viewers see it, in Twitch's embedded player, muted so the
/// streamer does not hear themselves twice. Nothing is loaded until it is started.
/// </summary>
public sealed class TwitchStreamPlayer : Border
{
    private WebView2? _view;

    public TwitchStreamPlayer() => Background = Brushes.Black;

    /// <summary>Plays the signed-in channel; does nothing without one.</summary>
    public async Task StartStreamAsync()
    {
        var channel = App.Services.Stream.Profile.TwitchLogin;
        if (string.IsNullOrWhiteSpace(channel)) return;
        _view ??= new WebView2();
        Child = _view;
        await _view.EnsureCoreWebView2Async();
        _view.CoreWebView2.Navigate("https://player.twitch.tv/?channel=" + Uri.EscapeDataString(channel)
            + "&parent=localhost&muted=true&autoplay=true");
    }

    /// <summary>Stops playing and lets go of the stream.</summary>
    public void StopStream() => _view?.CoreWebView2?.Navigate("about:blank");
}
