using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using SynoNia.Core;
using SynoNia.Core.Startup;
using SynoNia.Core.Storage;
using SynoNia.Services;
using SynoNia.ViewModels;
using SynoNia.Views;

namespace SynoNia;

/// <summary>
/// The program's start and its shell. The order is the callers': the data folder is put in order
/// before anything opens a file in it, the services come before any control of the window, and
/// the updates and the theme before the window's view model. Under --tray the window stays hidden
/// (StartupDecision) and only the tray icon shows. On exit the services stop.
/// </summary>
public partial class App : Application
{
    /// <summary>Writes the hardware report to DataLayout.SelfTest and exits with its result.</summary>
    public const string SelfTestArg = "--self-test";

    /// <summary>A snapshot is a look around that writes nothing (<see cref="AppServices.IsSnapshot"/>).</summary>
    public static bool IsSnapshot => AppServices.IsSnapshot;

    public static AppServices? Services { get; private set; }

    /// <summary>The data folder in use, once the start has moved it into place.</summary>
    public static string DataDir { get; private set; } = "";

    public static UpdateService Updates { get; private set; } = null!;

    public static HotkeyService? Hotkeys { get; private set; }

    /// <summary>Set before the app shuts down, so closing the window then does not go to the tray.</summary>
    public static bool IsShuttingDown { get; set; }

    private TaskbarIcon? _tray;
    /// <summary>Whether the tray icon shows the unread dot, kept so a theme change redraws it as it was.</summary>
    private bool _trayDot;
    /// <summary>What a click on the last desktop popup opens.</summary>
    private Action? _popupOpen;
    /// <summary>Held by the release build, so a beta running beside it can see it (AppServices.NormalAppRuns).</summary>
    private Mutex? _normalApp;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (args.Contains(SelfTestArg))
        {
            Shutdown(RunSelfTest());
            return;
        }
        var link = args.FirstOrDefault(a => a.Contains("://"));
        // Only a start without the tray switch is sure to show the window, so only that one shows
        // the loading screen.
        var splash = args.Contains(StartupDecision.TrayArg) ? null : new SplashWindow("MELVITRA HQ");
        splash?.Show();
        void Step(string text, int percent) => splash?.Step(text, percent);

        // Lines from before the log exists; they are written to it as soon as it does.
        var early = new List<string>();
        Step("Tidying up the data folder…", 10);
        DataDir = PrepareDataFolder(early.Add);
        if (Edition.BetaNumber > 0) BetaStart.OfferCopy(DataDir, splash, early.Add);

        Step("Loading your settings…", 25);
        var docs = new FolderDocs(DataDir, readOnly: IsSnapshot);
        var resume = UpdateService.PageToResume(docs);
        var s = Services = AppServices.Create(DataDir, docs);
        foreach (var line in early) s.Log.Log(line);
        if (Edition.BetaNumber == 0) _normalApp = new Mutex(false, @"Local\SynoNia");
        ThemeService.Apply(s.Settings.Theme);

        // Back from an update, the window opens again on the page it showed.
        var show = resume is not null || StartupDecision.ShowsWindow(args, s.Settings.OpenWindowAtStartup, link is not null);
        Updates = new UpdateService(s);
        Step("Looking for an update…", 40);
        // An update installed now has already begun the shutdown; the installer starts the app again.
        if (await Updates.UpdateAtStartupAsync(show, Step)) return;

        Step("Starting…", 92);
        s.Start();
        Updates.Notify = (title, body) => ShowPopup(title, body, ShowMainWindow);
        Updates.Start();
        var main = new Views.MainWindow();
        MainWindow = main;
        Resume(main.ViewModel, resume);
        CreateTray();
        Hotkeys = new HotkeyService(s);
        ShortcutRepair.RunInBackground(s);
        KeepStartWithWindows(s);
        // DISCORD, once opened, runs in the background from the start while Settings keeps it so.
        if (s.Settings.DiscordInBackground && s.Settings.DiscordOpenedBefore && !s.Settings.HideDiscord && !IsSnapshot)
            _ = s.DiscordView.StartAsync();
        if (show) main.Show();
        if (link is not null) FollowFromPage(link);
        splash?.CloseWhen(() => main.IsLoaded, TimeSpan.FromSeconds(8), () => main.Activate());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        IsShuttingDown = true;
        try { Hotkeys?.Dispose(); } catch { }
        try { Updates?.Dispose(); } catch { }
        try { Services?.Stop(); } catch { }
        _tray?.Dispose();
        _normalApp?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Shows the window, raised and not minimized.</summary>
    public void ShowMainWindow()
    {
        if (MainWindow is not Views.MainWindow main) return;
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
    }

    /// <summary>The unread dot on the tray icon.</summary>
    public void SetTrayDot(bool dot)
    {
        _trayDot = dot;
        if (_tray is null) return;
        var old = _tray.Icon;
        _tray.Icon = TrayImage(dot);
        old?.Dispose();
    }

    /// <summary>
    /// A desktop popup from the tray icon; a click on it shows the window and runs <paramref name="open"/>.
    /// It makes no sound of its own: a notice's sound is the one the notice settings choose.
    /// </summary>
    public static void ShowPopup(string title, string body, Action open)
    {
        if (Current is not App { _tray: { } tray } app) return;
        app._popupOpen = open;
        tray.ShowNotification(title, body, sound: false);
    }

    /// <summary>
    /// A link the TALKIE page hands to the app instead of another program (and a link given on the
    /// command line): an invite, ".../join/&lt;code&gt;", opens TALKIE and joins. Nothing else is
    /// followed, since the page never launches another program.
    /// </summary>
    public static void FollowFromPage(string uri)
    {
        if (Current is not App { MainWindow: Views.MainWindow main } app) return;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u))
            return;
        var parts = (u.Host + u.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var at = Array.FindIndex(parts, p => p.Equals("join", StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= parts.Length)
        {
            Services?.Log.Log("link not followed (" + u.Scheme + ":)");
            return;
        }
        app.ShowMainWindow();
        main.ViewModel.ShowTalkieJoin(Uri.UnescapeDataString(parts[at + 1]));
    }

    private void Quit()
    {
        IsShuttingDown = true;
        Shutdown();
    }

    /// <summary>
    /// Moves the data folder from an older name to the current one, then tidies its inside
    /// (LayoutMove), ending leftover browsers that hold it. Returns the folder to use.
    /// </summary>
    private static string PrepareDataFolder(Action<string> log)
    {
        var local = DataFolders.LocalAppData;
        if (!IsSnapshot && DataFolders.Legacy(local) is { } legacy)
            DataFolderMove.Run(legacy, DataFolders.New(local), LeftoverBrowsers.End,
                (from, to) => Directory.CreateSymbolicLink(from, to), TimeSpan.FromSeconds(10), log);
        var dir = DataFolders.Resolve(local);
        var v = UpdateService.CurrentVersion;
        if (!IsSnapshot) LayoutMove.Run(dir, new Version(v.Major, v.Minor, v.Build), LeftoverBrowsers.End, log);
        return dir;
    }

    private static int RunSelfTest()
    {
        var path = new DataLayout(DataFolders.Resolve()).SelfTest;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return SelfTest.Run(path);
    }

    /// <summary>The page an update closed the app on, opened again ("home" is where the window starts).</summary>
    private static void Resume(MainViewModel vm, string? page)
    {
        Action? open = page switch
        {
            "talkie" => vm.ShowTalkie,
            "discord" => vm.ShowDiscord,
            "games" => vm.ShowGames,
            "stream" => vm.ShowStream,
            "cpu" => vm.ShowCpuInfo,
            "settings" => vm.ShowSettings,
            "checkup" => vm.ShowCheckup,
            _ => null,
        };
        open?.Invoke();
    }

    /// <summary>
    /// Starting with Windows is on by default: the first start registers it once. Later starts
    /// only bring an existing entry up to date with this program's path.
    /// </summary>
    private static void KeepStartWithWindows(AppServices s)
    {
        try
        {
            if (!s.Settings.AutostartDefaultApplied)
            {
                StartupRegistration.Enable();
                s.Settings.AutostartDefaultApplied = true;
                s.SettingsStore.Save(s.Settings);
                s.Log.Log("start-up: starts with Windows (the default, set once)");
            }
            else if (StartupRegistration.Repair() is { } command)
                s.Log.Log("start-up: the Windows start entry now runs " + command);
        }
        catch (Exception ex) { s.Log.Log("startup registration failed: " + ex.Message); }
    }

    private void CreateTray()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Entry("Open MELVITRA HQ", ShowMainWindow));
        menu.Items.Add(Entry("CPU info", () =>
            (MainWindow as Views.MainWindow)?.ViewModel.OpenPopup(new CpuInfoViewModel(Services!), "CPU info")));
        menu.Items.Add(new Separator());
        menu.Items.Add(Entry("Quit", Quit));
        _tray = new TaskbarIcon { ToolTipText = "MELVITRA HQ", Icon = TrayImage(false), ContextMenu = menu };
        // The disc is drawn in the accent colour, so a new theme redraws it.
        ThemeService.Changed += () => SetTrayDot(_trayDot);
        _tray.TrayLeftMouseDoubleClick += (_, _) => ShowMainWindow();
        _tray.TrayBalloonTipClicked += (_, _) =>
        {
            ShowMainWindow();
            _popupOpen?.Invoke();
        };
        _tray.ForceCreate(false);
    }

    private static MenuItem Entry(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>
    /// The tray icon: a plain disc in the accent colour (no art ships), with a red dot while something is unread.
    /// H.NotifyIcon turns only a BitmapImage, a BitmapFrame from a URI or its GeneratedIconSource into an icon, so a
    /// drawn picture goes to its Icon property instead: the drawing's PNG as a one-image icon.
    /// </summary>
    private static System.Drawing.Icon TrayImage(bool dot)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawEllipse(ThemeService.AccentBrush, null, new Point(16, 16), 14, 14);
            if (dot) dc.DrawEllipse((Brush)Current.Resources["MelvitraDanger"], new Pen(Brushes.White, 2), new Point(25, 7), 6, 6);
        }
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using var data = new MemoryStream();
        png.Save(data);
        return new System.Drawing.Icon(new MemoryStream(PngToIcoConverter.ConvertPngToIco(data.ToArray())));
    }
}
