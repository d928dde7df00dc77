using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SynoNia.Core.Notifications;
using SynoNia.Core.Startup;
using SynoNia.Services;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>
/// The program's window around MainViewModel. Closing it keeps the program in the tray while
/// Settings.CloseToTray is on; it opens where it was left (Settings.Window), or at WindowSizing's
/// first size.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppServices _s;
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private NoticeItem? _notice;
    private ImageSource? _badge;

    /// <summary>What moves the one TalkieHost and the one DiscordHost between the page and the column.</summary>
    private static readonly HashSet<string> HostPlacement =
    [
        nameof(MainViewModel.ShowTalkieHost), nameof(MainViewModel.ShowDiscordHost), nameof(MainViewModel.ShowTalkieView),
        nameof(MainViewModel.ShowDiscordView), nameof(MainViewModel.ShowTalkieColumn), nameof(MainViewModel.ShowDiscordColumn),
        nameof(MainViewModel.ColumnWidth), nameof(MainViewModel.VoiceHorizontalAlignment), nameof(MainViewModel.VoiceColumnMargin),
    ];

    public MainViewModel ViewModel { get; }

    public MainWindow()
    {
        _s = App.Services!;
        ViewModel = new MainViewModel(_s);
        InitializeComponent();
        DataContext = ViewModel;
        PlaceWindow();
        PlaceHosts();
        ViewModel.PropertyChanged += (_, e) => { if (e.PropertyName is { } p && HostPlacement.Contains(p)) PlaceHosts(); };
        // The page an update reopens on; TALKIE and DISCORD are named from their flags, because a
        // panel can stand in ActivePage.
        App.Updates.SetPageSource(() => ViewModel.IsTalkie ? "talkie" : ViewModel.IsDiscord ? "discord" : ViewModel.ActivePage);
        Activated += (_, _) => ViewModel.WindowActivated();
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) App.Updates.CheckWhenTheWindowOpens(); };
        Loaded += async (_, _) => await ViewModel.CheckLegacyTakeoverAsync();
        _noticeTimer.Tick += (_, _) => HideNotice();
    }

    /// <summary>The in-app banner of a notice; a click on it opens what the notice is about.</summary>
    public void ShowNotice(NoticeItem notice)
    {
        _notice = notice;
        NoticeTitle.Text = notice.Title;
        NoticeBody.Text = notice.Body;
        NoticeCard.Visibility = Visibility.Visible;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    /// <summary>The red dot on the taskbar button while something is unread.</summary>
    public void SetUnreadBadge(bool unread)
    {
        if (unread && _badge is null)
        {
            var dot = new DrawingImage(new GeometryDrawing(
                (Brush)Application.Current.Resources["MelvitraDanger"], null, new EllipseGeometry(new Point(8, 8), 8, 8)));
            dot.Freeze();
            _badge = dot;
        }
        TaskbarItemInfo.Overlay = unread ? _badge : null;
    }

    /// <summary>Flashes the taskbar button until the window comes to the front.</summary>
    public void FlashTaskbar()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (IsActive || handle == IntPtr.Zero) return;
        var info = new FlashInfo { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = handle, Flags = FlashTray | FlashUntilForeground };
        FlashWindowEx(ref info);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        SavePlacement();
        if (!App.IsShuttingDown && _s.Settings.CloseToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closed for good without the tray: the program ends with its window.
        if (App.IsShuttingDown) return;
        App.IsShuttingDown = true;
        Application.Current.Shutdown();
    }

    /// <summary>Where it was left when that is still on a screen, else WindowSizing's first size, centred.</summary>
    private void PlaceWindow()
    {
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(WindowSizing.MinWidth, work.Width);
        MinHeight = Math.Min(WindowSizing.MinHeight, work.Height);
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (_s.Settings.Window is { } w && w.Right > w.Left && w.Bottom > w.Top
            && screen.IntersectsWith(new Rect(w.Left, w.Top, w.Right - w.Left, w.Bottom - w.Top)))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = w.Left;
            Top = w.Top;
            Width = w.Right - w.Left;
            Height = w.Bottom - w.Top;
            if (w.Maximized) WindowState = WindowState.Maximized;
            return;
        }
        (Width, Height) = WindowSizing.FirstStart(work.Width, work.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private void SavePlacement()
    {
        // The normal bounds, also while maximized or minimized; empty before the window was ever shown.
        var r = RestoreBounds;
        if (r.IsEmpty) return;
        _s.Settings.Window = new WindowPlacementData
        {
            Left = (int)r.Left, Top = (int)r.Top, Right = (int)r.Right, Bottom = (int)r.Bottom,
            Maximized = WindowState == WindowState.Maximized,
        };
        _s.SettingsStore.Save(_s.Settings);
    }

    private void PlaceHosts()
    {
        Place(Talkie, ViewModel.ShowTalkieView, ViewModel.ShowTalkieColumn);
        Place(Discord, ViewModel.ShowDiscordView, ViewModel.ShowDiscordColumn);
        Talkie.Sidebar = ViewModel.ShowTalkieColumn;
        Discord.Sidebar = ViewModel.ShowDiscordColumn;
    }

    /// <summary>A host fills the page, stands in the side column, or is hidden; it keeps its parent.</summary>
    private void Place(FrameworkElement host, bool whole, bool column)
    {
        host.Visibility = whole || column ? Visibility.Visible : Visibility.Collapsed;
        host.HorizontalAlignment = whole ? HorizontalAlignment.Stretch : ViewModel.VoiceHorizontalAlignment;
        host.Width = whole ? double.NaN : ViewModel.ColumnWidth;
        host.Margin = whole ? new Thickness(0) : ViewModel.VoiceColumnMargin;
    }

    private void ChatGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // The grip is the chat column's inner edge: dragging it towards the page widens the column.
        var grow = ViewModel.SideColumnsSwapped ? e.HorizontalChange : -e.HorizontalChange;
        ViewModel.ChatColumnWidth = Math.Clamp(ViewModel.ChatColumnWidth + grow, 240, 650);
    }

    private void ChatGrip_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _s.Settings.StreamChatWidth = ViewModel.ChatColumnWidth;
        _s.SettingsStore.Save(_s.Settings);
    }

    private void ChatGrip_DoubleClick(object sender, MouseButtonEventArgs e) => ViewModel.ResetChatWidth();

    private void NoticeCard_Click(object sender, MouseButtonEventArgs e)
    {
        var open = _notice?.Open;
        HideNotice();
        open?.Invoke();
    }

    private void HideNotice()
    {
        _noticeTimer.Stop();
        NoticeCard.Visibility = Visibility.Collapsed;
        _notice = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    private const uint FlashTray = 0x2;
    private const uint FlashUntilForeground = 0xC;

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}

/// <summary>A notice as the window's banner shows it: who it is from, its words and what a click opens.</summary>
public sealed record NoticeItem(NoticeSource Source, string Title, string Body, Action Open);
