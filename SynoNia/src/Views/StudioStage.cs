using System.Windows.Controls;
using System.Windows.Media;
using SynoNia.Core.Studio;
using SynoNia.Services;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>
/// The studio's picture on the page: opens the texture the engine shares (through
/// StudioPreview) once the engine says it is ready, and copies each new frame on every
/// rendering tick. Shows nothing while the engine shares no texture.
/// </summary>
public sealed class StudioStage : Border
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private StudioHost? _host;
    private StudioPreview? _preview;

    public StudioStage()
    {
        Background = Brushes.Black;
        Child = _image;
        DataContextChanged += (_, _) => Hook();
        Unloaded += (_, _) => { Unhook(); Close(); };
        Loaded += (_, _) => Hook();
    }

    private void Hook()
    {
        Unhook();
        if (DataContext is not StudioViewModel vm) return;
        _host = vm.Host;
        _host.PreviewReady += OnPreviewReady;
        if (_host.Preview is { } ready) Open(ready);
    }

    private void Unhook()
    {
        if (_host is not null) _host.PreviewReady -= OnPreviewReady;
        _host = null;
    }

    // Raised on the host's read thread.
    private void OnPreviewReady(ReadyMessage ready) => Dispatcher.BeginInvoke(() => Open(ready));

    private void Open(ReadyMessage ready)
    {
        if (_preview?.Name == ready.Texture && ready.Texture.Length > 0) return;
        Close();
        if (ready.Texture.Length == 0) return;
        try
        {
            _preview = new StudioPreview(ready.Texture, ready.Width, ready.Height);
        }
        catch (Exception ex)
        {
            App.Services.Log.Log("studio: the preview could not be opened: " + ex.Message);
            return;
        }
        _image.Source = _preview.Image;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e) => _preview?.TryUpdate();

    private void Close()
    {
        CompositionTarget.Rendering -= OnRendering;
        _image.Source = null;
        _preview?.Dispose();
        _preview = null;
    }
}
