using System;
using SynoNia.Services;
using System.Windows;
using System.Windows.Controls;

namespace SynoNia.Views;

// hosts the Discord view in a native slot. Visibility is the one gate: the view is attached
// while this host is on screen and detached the moment it is not.
public partial class DiscordHost : UserControl
{
    private readonly DiscordView _view = App.Services.DiscordView;

    public static readonly DependencyProperty SidebarProperty =
        DependencyProperty.Register(nameof(Sidebar), typeof(bool), typeof(DiscordHost), new PropertyMetadata(false));
    public bool Sidebar { get => (bool)GetValue(SidebarProperty); set => SetValue(SidebarProperty, value); }

    public DiscordHost()
    {
        InitializeComponent();
        // Becoming visible attaches through ShowAsync and Refresh. Hiding detaches at once, and
        // stops the view unless Settings keeps DISCORD running in the background.
        IsVisibleChanged += async (_, e) =>
        {
            if ((bool)e.NewValue) await ShowAsync();
            else
            {
                _view.Detach();
                if (!App.Services.Settings.DiscordInBackground) _view.Stop();
            }
        };
        // Refresh touches UI elements, so it runs on this control's dispatcher.
        _view.StateChanged += () => Dispatcher.BeginInvoke(Refresh);
        // A slot created while hidden is not attached. ShowAsync attaches it once the host becomes
        // visible.
        Slot.SlotCreated += slot => { if (IsVisible) _view.Attach(slot); };
        // Detaches before the native slot goes away.
        Slot.SlotDestroying += _view.Detach;
        Slot.SlotResized += _view.Fit;
        Slot.SlotFocused += _view.Focus;
        // the view is told whenever the owning window moves; a load after an unload does not
        // add the handler twice.
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } w)
            {
                w.LocationChanged -= OwnerMoved;
                w.LocationChanged += OwnerMoved;
            }
        };
    }

    void OwnerMoved(object? sender, EventArgs e) => _view.WindowMoved();

    async System.Threading.Tasks.Task ShowAsync()
    {
        // In a snapshot the view is never started, and only the placeholder shows.
        if (App.IsSnapshot)
        {
            PlaceholderText.Text = "Discord's own web app opens here (not rendered in a snapshot).";
            return;
        }
        await _view.StartAsync();
        Refresh();
    }

    void Refresh()
    {
        if (App.IsSnapshot) return;
        var running = _view.Running;
        Placeholder.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        PlaceholderText.Text = _view.Failure ?? "Starting…";
        Slot.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        // Needs a running view, a visible host and an existing native slot. Otherwise SlotCreated
        // or a later Refresh attaches.
        if (running && IsVisible && Slot.Slot != IntPtr.Zero) _view.Attach(Slot.Slot);
    }
}
