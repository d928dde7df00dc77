using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Media;
using SynoNia.Core.Games;
using SynoNia.Core.Games.Scanning;
using SynoNia.Core.Pinning;
using SynoNia.Core.Telemetry;
using SynoNia.Services;
using SynoNia.Views;
using SynoNia.Win32;

namespace SynoNia.ViewModels;

public partial class MainViewModel : ObservableObject
{
    protected readonly AppServices _s;

    [ObservableProperty] private object currentPage;
    [ObservableProperty] private string statusLine = "";
    [ObservableProperty] private bool canGoBack;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGamesPage))] private string activePage = "games";
    [ObservableProperty] private bool isTalkie;
    [ObservableProperty] private bool isDiscord;
    [ObservableProperty] private string bannerText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanButtonText))] private string scanLabel = "Scan";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RailWidth), nameof(ScanButtonText), nameof(RailToggleTip))]
    private bool railExpanded = true;

    public bool IsGamesPage => ActivePage == "games";

    public bool ShowDiscordView => IsDiscord && GoLiveOverlay == null && OverlayPanel == null;

    /// Every Discord page shares ONE mounted control (MainWindow): showing it as the
    /// whole page (ShowDiscordView) or docked in the column (ShowDiscordColumn) is
    /// just two parents; re-parenting a hosted WebView2 is what crashed the app.
    public bool ShowDiscordHost => ShowDiscordView || ShowDiscordColumn;

    public GridLength RailWidth => new(RailExpanded ? 168 : 72);

    public string ScanButtonText => RailExpanded ? ScanLabel : null;

    public string RailToggleTip =>
        RailExpanded ? "Smaller sidebar: icons only" : "Wider sidebar: show the names";

    [RelayCommand]
    public void ToggleRail()
    {
        RailExpanded = !RailExpanded;
        _s.Settings.RailCollapsed = !RailExpanded;
        _s.SettingsStore.Save(_s.Settings);
    }

    public GamesViewModel Games { get; }

    public MainViewModel(AppServices s)
    {
        _s = s;
        // The backing fields are set directly so the generated change handlers, and their
        // RefreshTalkieColumn call, do not run before Games and the service events exist.
        railExpanded = !s.Settings.RailCollapsed;
        talkieColumnOpen = !s.Settings.TalkieColumnHidden;
        chatColumnOpen = s.Settings.StreamChatColumnOpen;
        sideColumnsSwapped = s.Settings.SideColumnsSwapped;
        // A saved width outside 240–650 is treated as unset and falls back to 320, the same
        // default ResetChatWidth restores.
        chatColumnWidth = s.Settings.StreamChatWidth is >= 240 and <= 650 ? s.Settings.StreamChatWidth : 320;
        Games = new GamesViewModel(s);
        Games.OpenRequested += ShowGame;

        // the background scan finishing can add a pick queue to the label
        s.ScanCompleted += r => System.Windows.Application.Current.Dispatcher.BeginInvoke(
            () => ScanLabel = r.NeedsChoice.Count > 0 ? $"Scan ({r.NeedsChoice.Count})" : "Scan");

        s.Ticked += _ => System.Windows.Application.Current.Dispatcher.BeginInvoke(UpdateStatus);
        s.Stream.Changed += () =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => { UpdateStatus(); RefreshTalkieColumn(); });
        s.Stream.SettingsChanged += _ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshTalkieColumn);
        s.Checkup.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            CheckupDot = s.Checkup.ShowDot;
            CheckupDotBrush = ArtLoader.Brush(s.Checkup.DotIsUrgent ? "MelvitraDanger" : "MelvitraWarn");
        });
        s.Talkie.VoiceChanged += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            UpdateStatus();
            GoLiveOverlay?.RefreshTalkieTarget();
            RefreshTalkieColumn();
        });
        s.Talkie.UnreadChanged += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            TalkieDot = s.Talkie.Unread && ShowTalkieButton);

        s.Discord.Changed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshTalkieColumn);
        s.Discord.UnreadChanged += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            DiscordDot = s.Discord.Unread && ShowDiscordButton;
            // The mention count is zeroed, not carried, while Discord is hidden.
            DiscordCount = ShowDiscordButton ? s.Discord.Mentions : 0;
        });

        ShowHome();
        UpdateStatus();

        App.Updates.StagedChanged += () =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshUpdateButton);
        RefreshUpdateButton();

        _sensorTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(2),
        };
        // The tick discards the task; RefreshSensorLineAsync logs its own failures and skips a
        // tick while a sample is still running.
        _sensorTimer.Tick += (_, _) => _ = RefreshSensorLineAsync();
        _sensorTimer.Start();
        _ = RefreshSensorLineAsync();
    }

    public bool IsGoLiveOpen => GoLiveOverlay != null;
    public bool ShowTalkieView => IsTalkie && GoLiveOverlay == null && OverlayPanel == null;

    /// The alert's eye test (App): the channel is on screen and in front. A game
    /// covering the app, minimized, or a full-screen panel counts as looking away.
    public bool IsLookingAt(Core.Notifications.NoticeSource source) =>
        source == Core.Notifications.NoticeSource.Talkie ? ShowTalkieView : ShowDiscordView || ShowDiscordColumn;

    bool OnStudio => CurrentPage is StudioViewModel && OverlayPanel == null && GoLiveOverlay == null;

    /// Column 1's wants: Discord is in it only while a call is running or the user
    /// chose it there.
    bool TalkieWantsColumn => !_s.Settings.HideTalkie;
    bool DiscordWantsColumn => !_s.Settings.HideDiscord && _s.Discord.Started
        && (_s.Discord.InCall || _s.Settings.SideColumnChoice == "discord");

    public SideColumnKind SideColumn
    {
        get
        {
            // Side columns exist only on the studio page with no panel or Go Live overlay on top;
            // everywhere else this is None.
            if (!OnStudio) return SideColumnKind.None;
            // When both apps want the column, the saved choice decides; a missing or unknown
            // choice means Talkie.
            if (TalkieWantsColumn && DiscordWantsColumn)
                return _s.Settings.SideColumnChoice == "discord" ? SideColumnKind.Discord : SideColumnKind.Talkie;
            // One app wanting it gets it: Talkie when it is on, else Discord only during a call or
            // when chosen.
            return !TalkieWantsColumn ? (DiscordWantsColumn ? SideColumnKind.Discord : SideColumnKind.None)
                : SideColumnKind.Talkie;
        }
    }

    public bool HasTalkieColumn => SideColumn == SideColumnKind.Talkie;
    public bool HasDiscordColumn => SideColumn == SideColumnKind.Discord;
    public bool HasSideColumn => SideColumn != SideColumnKind.None;
    public bool ShowTalkieColumn => HasTalkieColumn && TalkieColumnOpen;
    /// <summary>
    /// Both kinds share the TalkieColumnOpen switch, so hiding the column hides whichever app is in
    /// it.
    /// </summary>
    public bool ShowDiscordColumn => HasDiscordColumn && TalkieColumnOpen;

    public bool HasChatColumn => OnStudio && _s.Stream.Profile.Destination == Core.Streaming.Destination.Twitch;
    public bool ShowChatColumn => HasChatColumn && ChatColumnOpen;

    /// <summary>
    /// The Talkie/Discord switch only shows when both could fill the open column; Discord's call
    /// state is not required here, so the user can choose Discord before a call.
    /// </summary>
    public bool ShowColumnSwitch => OnStudio && TalkieWantsColumn && !_s.Settings.HideDiscord
        && _s.Discord.Started && TalkieColumnOpen;

    // Talkie's narrow column; the Discord client needs room for its channel list
    public const double TalkieColumnWidth = 264;
    public const double DiscordColumnWidth = 380;
    public const double TalkieColumnGap = 26;
    public const double ColumnSwitchHeight = 38;

    public double ColumnWidth => HasDiscordColumn ? DiscordColumnWidth : TalkieColumnWidth;

    public bool ShowTalkieHost => ShowTalkieView || ShowTalkieColumn;

    // Swapped dock: dock column 1 on the RIGHT, chat leftmost; the toggle arrows
    // mirror with their columns.
    public HorizontalAlignment VoiceHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Thickness VoiceColumnMargin => SideColumnsSwapped
        ? new Thickness(0, ShowColumnSwitch ? ColumnSwitchHeight : 0, 20, 8)
        : new Thickness(20, ShowColumnSwitch ? ColumnSwitchHeight : 0, 0, 8);

    public HorizontalAlignment ChatHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public Thickness ChatColumnMargin => SideColumnsSwapped
        ? new Thickness(20, 0, 0, 8)
        : new Thickness(0, 0, 20, 8);

    public Thickness PageMargin
    {
        get
        {
            // Each side starts from the 20 margin and grows by the gap plus the width of the
            // column docked there. Example: Discord column open and chat at 320, unswapped, gives
            // left 20+26+380=426 and right 20+26+320=366.
            var left = 20.0; var right = 20.0;
            if (!SideColumnsSwapped)
            {
                if (ShowTalkieColumn || ShowDiscordColumn) left += TalkieColumnGap + ColumnWidth;
                if (ShowChatColumn) right += TalkieColumnGap + ChatColumnWidth;
            }
            else
            {
                if (ShowChatColumn) left += TalkieColumnGap + ChatColumnWidth;
                if (ShowTalkieColumn || ShowDiscordColumn) right += TalkieColumnGap + ColumnWidth;
            }
            return new Thickness(left, 0, right, 0);
        }
    }

    // the toggle arrows sit beside their column edge; when the columns move to
    // opposite sides, each arrow mirrors ITS OWN dock column's new edge in
    public HorizontalAlignment TalkieArrowHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Thickness TalkieArrowMargin => SideColumnsSwapped
        ? new Thickness(0, 0, 20 + ((HasSideColumn && TalkieColumnOpen) ? ColumnWidth + 3 : 0), 0)
        : new Thickness(20 + ((HasSideColumn && TalkieColumnOpen) ? ColumnWidth + 3 : 0), 0, 0, 0);

    public HorizontalAlignment ChatArrowHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public Thickness ChatArrowMargin => SideColumnsSwapped
        ? new Thickness(20 + ((HasChatColumn && ChatColumnOpen) ? ChatColumnWidth + 3 : 0), 0, 0, 0)
        : new Thickness(0, 0, 20 + ((HasChatColumn && ChatColumnOpen) ? ChatColumnWidth + 3 : 0), 0);

    public HorizontalAlignment ChatGripHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public Thickness ChatGripMargin => SideColumnsSwapped
        ? new Thickness(20 + ChatColumnWidth - 11, 0, 0, 0)
        : new Thickness(0, 0, 20 + ChatColumnWidth - 11, 0);

    public HorizontalAlignment VoiceSwitchHorizontalAlignment =>
        SideColumnsSwapped ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Thickness VoiceSwitchMargin =>
        SideColumnsSwapped ? new Thickness(0, 0, 20, 0) : new Thickness(20, 0, 0, 0);

    /// The arrow points toward the resting edge when the column is open (it closes
    /// that way) and the other way when it is closed (away from the border, ready
    /// to reopen) — same rule as the chat arrow beside the stream chat.
    public string TalkieArrowText => (SideColumnsSwapped ? !TalkieColumnOpen : TalkieColumnOpen)
        ? System.Net.WebUtility.HtmlDecode("&#xE76B;") : System.Net.WebUtility.HtmlDecode("&#xE76C;");
    public string TalkieArrowTip => TalkieColumnOpen ? "Hide the " + ColumnName + " column" : "Show " + ColumnName + " next to the stream";
    public string ChatArrowText => (SideColumnsSwapped ? ChatColumnOpen : !ChatColumnOpen)
        ? System.Net.WebUtility.HtmlDecode("&#xE76B;") : System.Net.WebUtility.HtmlDecode("&#xE76C;");
    public string ChatArrowTip => ChatColumnOpen ? "Hide the Stream Chat column" : "Show Stream Chat next to the stream";
    string ColumnName => HasDiscordColumn ? "Discord" : "Talkie";

    [RelayCommand]
    public void ResetChatWidth()
    {
        ChatColumnWidth = 320;
        _s.Settings.StreamChatWidth = 320;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    void RefreshTalkieColumn()
    {
        // Every derived layout property is raised together; they depend on settings and services
        // that raise no change of their own, so missing one leaves that piece of layout stale.
        foreach (var p in new[]
        {
            nameof(SideColumn), nameof(HasTalkieColumn), nameof(HasDiscordColumn), nameof(HasSideColumn), nameof(ShowTalkieColumn), nameof(ShowDiscordColumn),
            nameof(HasChatColumn), nameof(ShowChatColumn), nameof(ShowColumnSwitch), nameof(ColumnWidth),
            nameof(ChatColumnWidth), nameof(ShowTalkieHost), nameof(PageMargin),
            nameof(VoiceHorizontalAlignment), nameof(VoiceColumnMargin),
            nameof(ChatHorizontalAlignment), nameof(ChatColumnMargin), nameof(TalkieArrowHorizontalAlignment), nameof(TalkieArrowMargin),
            nameof(ChatArrowHorizontalAlignment), nameof(ChatArrowMargin), nameof(ChatGripHorizontalAlignment), nameof(ChatGripMargin),
            nameof(VoiceSwitchHorizontalAlignment), nameof(VoiceSwitchMargin), nameof(TalkieArrowText), nameof(TalkieArrowTip),
            nameof(ChatArrowText), nameof(ChatArrowTip), nameof(ShowDiscordView), nameof(ShowDiscordHost),
        })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    void ToggleTalkieColumn()
    {
        TalkieColumnOpen = !TalkieColumnOpen;
        _s.Settings.TalkieColumnHidden = !TalkieColumnOpen;
        _s.SettingsStore.Save(_s.Settings);
    }

    [RelayCommand]
    void ToggleStreamChat()
    {
        ChatColumnOpen = !ChatColumnOpen;
        _s.Settings.StreamChatColumnOpen = ChatColumnOpen;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    [RelayCommand]
    void ToggleDockSwap()
    {
        SideColumnsSwapped = !SideColumnsSwapped;
        _s.Settings.SideColumnsSwapped = SideColumnsSwapped;
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    [RelayCommand]
    void ChooseColumn(string which)
    {
        _s.Settings.SideColumnChoice = which == "discord" ? "discord" : "talkie";
        _s.SettingsStore.Save(_s.Settings);
        RefreshTalkieColumn();
    }

    [ObservableProperty]
    private bool talkieColumnOpen = true;

    [ObservableProperty]
    private bool chatColumnOpen = true;

    /// Dock mirror: columns 1 and 2 trade sides (arrows with them); chat and
    /// Talkie themselves never trade.
    [ObservableProperty]
    private bool sideColumnsSwapped;

    [ObservableProperty]
    private double chatColumnWidth = 320;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPanel), nameof(HasOwnClose), nameof(ShowTalkieView))]
    private object overlayPanel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTalkieDotOnly))]
    private bool talkieDot;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDiscordDotOnly))]
    private bool discordDot;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TalkieBadgeText), nameof(ShowTalkieBadge), nameof(ShowTalkieDotOnly))]
    private int talkieCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiscordBadgeText), nameof(ShowDiscordBadge), nameof(ShowDiscordDotOnly))]
    private int discordCount;

    partial void OnCurrentPageChanged(object value) => RefreshTalkieColumn();

    partial void OnIsTalkieChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTalkieView));
        RefreshTalkieColumn();
        if (value) TalkieCount = 0;
    }

    partial void OnIsDiscordChanged(bool value) => RefreshTalkieColumn();
    partial void OnGoLiveOverlayChanged(StreamViewModel value) => RefreshTalkieColumn();
    partial void OnTalkieColumnOpenChanged(bool value) => RefreshTalkieColumn();
    partial void OnChatColumnOpenChanged(bool value) => RefreshTalkieColumn();
    partial void OnSideColumnsSwappedChanged(bool value) => RefreshTalkieColumn();
    partial void OnChatColumnWidthChanged(double value) => RefreshTalkieColumn();
    partial void OnOverlayPanelChanged(object value) => RefreshTalkieColumn();

    private string _pageBehind = "";

    // the bottom bar mirrors a background stream and the sensors strip
    [ObservableProperty] private string streamPill = "";
    [ObservableProperty] private bool isStreaming;
    [ObservableProperty] private bool checkupDot;
    /// <summary>
    /// Bound to the check-up dot's colour; the check-up's Changed handler replaces it with the warn
    /// or danger brush once the first report arrives.
    /// </summary>
    [ObservableProperty] private Brush checkupDotBrush = ArtLoader.Brush("MelvitraDanger");
    [ObservableProperty] private string sensorLine = "";
    private readonly System.Windows.Threading.DispatcherTimer _sensorTimer;
    private bool _sampling;
    [ObservableProperty] private string updateButtonText = "";
    [ObservableProperty] private bool hasUpdate;

    public string TalkieBadgeText => TalkieCount > 9 ? "9+" : TalkieCount.ToString();
    public string DiscordBadgeText => DiscordCount > 99 ? "99+" : DiscordCount.ToString();
    public bool ShowTalkieBadge => TalkieCount > 0;
    public bool ShowDiscordBadge => DiscordCount > 0;
    public bool ShowTalkieDotOnly => TalkieDot && TalkieCount == 0;
    public bool ShowDiscordDotOnly => DiscordDot && DiscordCount == 0;

    public void CountTalkieNotice()
    {
        if (ShowTalkieButton) TalkieCount++;
    }

    public void WindowActivated()
    {
        if (ShowTalkieView) TalkieCount = 0;
    }

    public event System.Action<string> TalkieJoinRequested;
    public string PendingTalkieJoin { get; set; }

    public void ShowTalkieJoin(string code)
    {
        PendingTalkieJoin = code;
        ShowTalkie();
        TalkieJoinRequested?.Invoke(code);
    }

    [RelayCommand] public void ShowGames()
    {
        CloseGoLive();
        (CurrentPage as IDisposable)?.Dispose();
        CurrentPage = Games;
        CanGoBack = false;
        IsTalkie = false;
        IsDiscord = false;
        ActivePage = "games";
        Games.Refresh();
    }

    [RelayCommand] public void GoBack() => ShowGames();

    public void Navigate(object page)
    {
        CloseGoLive(); // Go Live is tied to the Talkie session, not a Back stack
        (CurrentPage as IDisposable)?.Dispose();
        CurrentPage = page;
        CanGoBack = page is GameDetailViewModel;
        IsTalkie = page is TalkieViewModel;
        IsDiscord = page is DiscordViewModel;
        ActivePage = page switch
        {
            StreamViewModel or StudioViewModel => "stream",
            TalkieViewModel => "talkie",
            DiscordViewModel => "discord",
            CpuInfoViewModel => "cpu",
            SettingsViewModel => "settings",
            CheckupViewModel or CleanGuideViewModel => "checkup",
            GameDetailViewModel => "games",
            _ => "",
        };
    }

    public void ShowGame(GameEntry g) => Navigate(new GameDetailViewModel(_s, g));
    [RelayCommand] public void ShowTalkie()
    {
        // With Talkie off this leaves the page alone, but a null page on first show still needs a
        // home.
        if (_s.Settings.HideTalkie) { if (CurrentPage == null) ShowGames(); return; }
        Navigate(new TalkieViewModel());
    }

    [RelayCommand]
    public void ShowDiscord()
    {
        if (_s.Settings.HideDiscord) { if (CurrentPage == null) ShowHome(); return; }
        Navigate(new DiscordViewModel());
    }

    public void ShowDiscordServer(string guildId)
    {
        _s.Discord.Open(Core.Discord.DiscordLinks.ChannelsUrl(guildId));
        ShowDiscord();
    }

    [RelayCommand] public void ShowCpuInfo() => OpenPanel(new CpuInfoViewModel(_s), "cpu");

    /// Opens a page in a popup window owned by the main window (centered, its own
    /// close button) instead of replacing the current page; without a loaded main
    /// window the page is navigated to instead.
    public void OpenPopup(object page, string title, string note = "")
    {
        if (App.IsSnapshot) { Navigate(page); return; } // shooting flow stays whole-app
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner == null || !owner.IsLoaded) { Navigate(page); return; }
        // Reuses the open popup rather than stacking a second window; the page it held is disposed
        // here, and the closing handler below disposes the page it holds last.
        if (_popup is { IsLoaded: true })
        {
            (_popup.Page as IDisposable)?.Dispose();
            _popup.Page = page;
            _popup.Title = title;
            _popup.Note = note;
            _popup.Activate();
            return;
        }
        var w = new PopupWindow { Owner = owner, Title = title, Page = page, Note = note };
        _popup = w;
        w.Closed += (_, _) =>
        {
            // one owner: never dispose the page a newer popup was handed
            (w.Page as IDisposable)?.Dispose();
            // A newer popup may already have taken the field; clearing it here would orphan that
            // one.
            if (_popup == w) _popup = null;
        };
        w.Show();
    }

    /// At most one popup; reopening reuses it. Null until one is open.
    PopupWindow _popup;

    [RelayCommand] public void ShowSettings() => OpenPanel(new SettingsViewModel(_s), "settings");

    /// The studio page IS the Stream page when the studio folder is set;
    /// otherwise the older split shows.
    [RelayCommand]
    public void ShowStream()
    {
        if (_s.Studio.Available)
            Navigate(new StudioViewModel(_s));
        else OpenPanel(new StreamViewModel(_s), "stream");
    }

    // lands on the Stream tab with its settings panel open, on the destination's
    // tab when one is given; falls back to the plain Stream page without the
    // studio (the panel only exists there)
    public void ShowStreamSettings()
        => ShowStreamSettings(null);

    public void ShowStreamSettings(Core.Streaming.Destination? on)
    {
        if (!_s.Studio.Available) { ShowStream(); return; }
        var page = new StreamViewModel(_s) { IsSettingsPage = true };
        if (on is { } d) page.EditFor = d;
        OpenPanel(page, "stream");
    }

    /// Several flows end by showing the user where their finished work lives
    /// (pin an app, finish adding one to Twitch, finish HDR setup): close the
    /// panel or studio form they are standing in and put them on the Stream tab.
    public void GoToStreamTab()
    {
        var fullPage = CurrentPage is StudioViewModel;
        ClosePanel();
        // The studio page already is the Stream tab, so only the tab marker changes; anything else
        // navigates.
        if (!fullPage) ShowStream(); else ActivePage = "stream";
    }

    public bool ShowTalkieButton => !_s.Settings.HideTalkie;
    /// Raised when Talkie was switched off
    public event System.Action TalkieSwitchedOff;
    public bool ShowDiscordButton => !_s.Settings.HideDiscord;

    /// Talkie when it is switched on, else Games.
    public void ShowHome()
    {
        if (ShowTalkieButton) { ShowTalkie(); return; }
        ShowGames();
    }

    /// A dock column was switched on or off: free the toolbar buttons that depend
    /// on it and, when the visible page was one of them, move on
    public void AppsSwitched()
    {
        OnPropertyChanged(nameof(ShowTalkieButton));
        OnPropertyChanged(nameof(ShowDiscordButton));
        if (!ShowTalkieButton)
        {
            TalkieCount = 0;
            TalkieDot = false;
            CloseGoLive();
            // Leaving a page for a switched-off app goes home; ShowHome itself skips Talkie when
            // it is off.
            if (IsTalkie) ShowHome();
            TalkieSwitchedOff?.Invoke();
        }
        if (!ShowDiscordButton)
        {
            DiscordCount = 0;
            DiscordDot = false;
            if (IsDiscord) ShowHome();
        }
        RefreshTalkieColumn();
        (CurrentPage as StudioViewModel)?.Live.AppsSwitched();
        // the Go Live overlay carries its own voice controls
        (OverlayPanel as StreamViewModel)?.AppsSwitched();
    }

    /// Opens the Stream panel with a co-stream already picked
    public void ShowStreamForCoStream(string slug)
    {
        var page = new StreamViewModel(_s);
        OpenPanel(page, "stream");
        _ = page.PreselectCoStreamAsync(slug);
    }

    /// The bar pill's red X (and its context menu): stop the live stream from
    /// anywhere. Off-UI thread failures go to the log.
    public async Task StopStreamAsync()
    {
        try { await _s.Stream.StopAsync(); }
        catch (Exception e) { _s.Log.Log("stopping the stream failed: " + e.Message); }
    }

    /// At most one dock panel: opening another replaces it
    public bool HasPanel => OverlayPanel != null;
    /// Panels that own their whole page show their own close button
    public bool HasOwnClose => OverlayPanel is AddGameViewModel or ScanViewModel;

    // the page behind a panel is recorded once per panel-open, so swapping between
    // settings and game results returns to the page the panel opened over
    public void OpenPanel(object panel, string name)
    {
        // Recorded only when no panel is open yet: replacing one panel with another keeps the page
        // from before the first panel, so closing returns there rather than to a panel name.
        if (OverlayPanel == null) _pageBehind = ActivePage;
        (OverlayPanel as IDisposable)?.Dispose();
        OverlayPanel = panel;
        ActivePage = name;
    }

    // opens the add-game form from anywhere; Finished hands back the entry to
    // list, or null for every way out
    public void ShowAddGame(System.Action<GameEntry> added = null)
    {
        var vm = new AddGameViewModel(_s);
        vm.Finished = entry =>
        {
            ClosePanel();
            if (entry == null) return;
            var stored = _s.AddGame(entry);
            _s.FetchArtAsync(stored, false);
            added?.Invoke(stored);
        };
        // Passing ActivePage keeps the current tab highlighted while the form covers the page.
        OpenPanel(vm, ActivePage);
    }

    /// Opens the pick-from-installed-games scan page; Done closes the panel and
    /// runs the optional completion action (pinning page's refresh)
    public void ShowScan(System.Action done = null)
    {
        var vm = new ScanViewModel(_s);
        vm.Finished = () => { ClosePanel(); done?.Invoke(); };
        OpenPanel(vm, ActivePage);
    }

    [RelayCommand]
    public void ClosePanel()
    {
        // Without this guard a second close would reset ActivePage to a stale _pageBehind.
        if (OverlayPanel == null) return;
        (OverlayPanel as IDisposable)?.Dispose();
        OverlayPanel = null;
        // Restores the tab recorded when the first panel of this run opened.
        ActivePage = _pageBehind;
    }

    // Go Live is an overlay over whatever page is open, not a page: closing it just
    // returns to wherever we were, nothing navigates
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGoLiveOpen), nameof(ShowTalkieView))]
    private StreamViewModel goLiveOverlay;

    [RelayCommand] public void CloseGoLive() { GoLiveOverlay?.Dispose(); GoLiveOverlay = null; }

    /// The avatar's cards are shortcuts, not more pages: outside Talkie they open
    /// the Stream page, on Talkie Go Live opens as an overlay.
    public void OpenGoLive(string coStreamSlug = null, string capture = null)
    {
        if (!IsTalkie)
        {
            if (coStreamSlug == null) ShowStream(); else ShowStreamForCoStream(coStreamSlug);
            return;
        }
        GoLiveOverlay?.Dispose();
        // TalkieMode is on only for a plain Go Live; a co-stream preselect runs the overlay in
        // normal mode.
        var page = new StreamViewModel(_s) { TalkieMode = coStreamSlug == null };
        page.RefreshTalkieTarget();
        if (!string.IsNullOrEmpty(capture)) ApplyCapture(page, capture);
        GoLiveOverlay = page;
        if (coStreamSlug != null) _ = page.PreselectCoStreamAsync(coStreamSlug);
    }

    /// What the user can go live with, labeled (screens, windows, the studio's
    /// scenes), as one text for the assistant. Reads only.
    public string GoLiveOptions()
    {
        var s = _s.Stream;
        var game = s.RunningGameName();
        var options = new System.Collections.Generic.List<Core.Talkie.CaptureOption>
        {
            new("game", game == null ? "No game from your list is running" : game, "game"),
        };
        foreach (var d in s.Screens())
            options.Add(new Core.Talkie.CaptureOption(d.DeviceName, d.Label, "screen"));
        foreach (var w in WindowChoices())
            options.Add(w);
        if (_s.Studio.Available)
            options.Add(new Core.Talkie.CaptureOption("studio",
                "The studio · " + (_s.Studio.Collection.ProgramScene?.Name ?? "Gameplay")
                + " (your Stream tab scene)", "studio"));

        var last = s.Profile.TalkieCapture;
        // The last capture is reused only while it is still offered; "game" with no game running
        // falls back to the first screen, or to "game" when no screen is listed either.
        var preselect = last.Length > 0 && options.Any(c => c.Id == last)
            && !(last == "game" && game == null)
                ? last
                : (game == null
                    ? options.FirstOrDefault(c => c.Group == "screen")?.Id ?? "game"
                    : "game");
        var busy = s.IsLive || s.Engine.IsBusy;
        // Sign-in is checked before the missing game, so a signed-out user always gets the sign-in
        // hint, even when nothing is running either.
        var wrong = !_s.Talkie.SignedIn ? "Sign in on the Stream page first."
            : game == null && preselect == "game" ? "No game from your list is running: pick a screen."
            : "";
        return Core.Talkie.TalkieMessages.GoLiveOptions(options, preselect, busy, wrong.Length == 0, wrong,
            hasGame: game != null, signedIn: _s.Talkie.SignedIn);
    }

    static IEnumerable<Core.Talkie.CaptureOption> WindowChoices()
    {
        IReadOnlyList<WindowedProcess> windows;
        try { windows = ProcessLister.ListWindowed(); } catch { yield break; }
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in windows)
        {
            if (w.ProcessName.StartsWith("VELLETOR", StringComparison.OrdinalIgnoreCase)
                || w.ProcessName is "ApplicationFrameHost" or "TextInputHost" or "ShellExperienceHost")
                continue;
            // One entry per process: a second window of the same process is skipped.
            if (!seen.Add(w.ProcessName)) continue;
            yield return new Core.Talkie.CaptureOption("window:" + w.ProcessName,
                w.Title + " · " + w.ProcessName, "window");
            // Stops at 25 distinct processes to keep the menu to one screen.
            if (seen.Count >= 25) yield break; // the menu has a screen
        }
    }

    /// window:<process> → the picked window as a direct source ("" or "studio"
    /// keep their meaning); false when the window is gone.
    static bool ApplyCapture(StreamViewModel page, string capture)
    {
        // "studio" and empty leave the page's own source choice untouched.
        if (capture == "studio" || capture.Length == 0) return true;
        page.BypassStudio = true;
        if (capture.StartsWith("window:", StringComparison.Ordinal))
        {
            page.DirectSource = Streaming.GameWindows.Find(capture["window:".Length..]);
            if (page.DirectSource == null) { page.ErrorText = "That window is gone: pick it again."; return false; }
            return true;
        }
        page.SelectCapture(capture);
        return true;
    }

    /// Go Live from the menu: sign-in check, preset capture, start; an error leaves
    /// the overlay open on the page for the rest.
    public async Task QuickGoLiveAsync(string capture)
    {
        var page = new StreamViewModel(_s) { TalkieMode = true };
        page.RefreshTalkieTarget();
        _s.Stream.Profile.TalkieCapture = capture;
        _s.Stream.Save();
        // A window that is already gone never starts the stream; the overlay opens on this page
        // showing its error so the user can pick again.
        if (!ApplyCapture(page, capture)) { GoLiveOverlay?.Dispose(); GoLiveOverlay = page; return; }
        try
        {
            await page.ToggleLiveCommand.ExecuteAsync(null);
            // Only a failed start keeps the page as the overlay; on success or on a throw the page
            // is disposed below, so it is never both shown and disposed.
            if (page.ErrorText.Length > 0) { GoLiveOverlay?.Dispose(); GoLiveOverlay = page; return; }
        }
        catch (Exception e) { _s.Log.Log("go live from the menu failed: " + e.Message); }
        // Reached after a successful start or after a logged throw; the page was only a vehicle
        // for the start command.
        page.Dispose();
    }

    /// Opens the Checkup panel
    [RelayCommand] public void ShowCheckup()
    {
        var page = new CheckupViewModel(_s);
        page.GuideRequested += ShowCleanGuide;
        OpenPanel(page, "checkup");
    }

    /// The clean-install guide, directly from a checkup hint
    public void ShowCleanGuide()
    {
        OpenPanel(new CleanGuideViewModel(_s, ShowCheckup), "checkup");
    }

    [RelayCommand] async Task StopStream()
    {
        // fire-and-forget command wiring: a throw here reads as "the button did
        // nothing" with no trace
        try { await _s.Stream.StopAsync(); }
        catch (Exception e) { _s.Log.Log("stopping the stream from the bar failed: " + e.Message); }
        UpdateStatus();
    }

    [RelayCommand] public void AddGame() => ShowAddGame(_ => ShowGames());

    /// The top bar's own scan button: Add games' pick-from-installed-games page.
    [RelayCommand] public void Scan()
        => ShowScan(() => { ScanLabel = _s.PendingChoices.Count > 0 ? $"Scan ({_s.PendingChoices.Count})" : "Scan"; ShowGames(); });

    /// Once, on the first launch: the old scheduled watcher also runs app-less, so
    /// it would re-pin games turned OFF here. Say so and ask — the UAC prompt
    /// happens only on a yes.
    public async Task CheckLegacyTakeoverAsync()
    {
        // Once handled, the check never runs again; an inactive task is marked handled at once,
        // and a refusal or failure leaves it unmarked so the next launch asks again.
        if (_s.Settings.LegacyTaskHandled) return;
        if (!await Task.Run(() => Services.LegacyTask.IsActive()))
        { _s.Settings.LegacyTaskHandled = true; _s.SettingsStore.Save(_s.Settings); return; }
        if (!await AppDialog.AskAsync("The old watcher is still running",
                "The scheduled task \"Pin games to X3D CCD\" would re-pin games you switch OFF here. Stop and disable it now? " +
                "Windows asks for admin once; the script file itself is not touched.",
                "Stop it", "Leave it"))
            return;
        var ok = await Task.Run(() => Services.LegacyTask.TryDisableElevated());
        _s.Log.Log(ok ? "legacy task stopped and disabled (first run)" : "legacy task takeover refused or failed (first run)");
        if (ok) { _s.Settings.LegacyTaskHandled = true; _s.SettingsStore.Save(_s.Settings); }
    }

    /// <summary>
    /// Hours appear only from one hour on: 45 s gives "0:45", 3725 s gives "1:02:05".
    /// </summary>
    static string Elapsed(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";

    /// The bottom bar's sensors: one line, ~every 2 s. One sample at a time.
    async Task RefreshSensorLineAsync()
    {
        // A sample slower than the 2 s interval would otherwise overlap with the next one; the
        // finally clears the flag even after a failure.
        if (_sampling) return;
        _sampling = true;
        try
        {
            var (snap, game) = await Task.Run(() =>
                (_s.Sampler.Sample(null), _s.Stream.RunningGameName()));
            var lines = new System.Collections.Generic.List<string>();
            if (game is { Length: > 0 }) lines.Add("🎮 " + game);
            var parts = new System.Collections.Generic.List<string>();
            var c = snap.CpuSensors;
            // With a fresh package temperature the line reads "CPU 65 °C · 12 %"; without one it
            // falls back to the load alone, "CPU 12 %".
            if (c?.IsFresh(DateTimeOffset.Now) == true && c.PackageTempC is { } t)
                parts.Add($"CPU {t:F0} °C");
            else
                parts.Add($"CPU {snap.CpuTotal:F0} %");
            if (c?.IsFresh(DateTimeOffset.Now) == true && c.PackageTempC is { })
                parts.Add($"{snap.CpuTotal:F0} %");
            lines.Add(string.Join(" · ", parts));
            if (snap.Gpu is { } gpu)
            {
                var gp = new System.Collections.Generic.List<string>();
                if (gpu.TemperatureC is { } gt) gp.Add($"GPU {gt} °C");
                // The "GPU" prefix moves to the load only when no temperature leads the line,
                // giving "GPU 70 °C · 40 %" or "GPU 40 %".
                if (gpu.LoadPercent is { } gl) gp.Add((gpu.TemperatureC is null ? "GPU " : "") + $"{gl} %");
                if (gp.Count > 0) lines.Add(string.Join(" · ", gp));
            }
            SensorLine = string.Join("   ·   ", lines);
        }
        catch (Exception e) { _s.Log.Log("top bar sensors: " + e.Message); } // never poison the strip
        finally { _sampling = false; }
    }

    private void RefreshUpdateButton()
    {
        HasUpdate = App.Updates.HasStaged;
        UpdateButtonText = HasUpdate ? "Install update " + App.Updates.StagedVersion : "";
    }

    /// The bar's Install update: never mid-stream or mid-call without saying so
    /// (the staged updater would merely wait, silently).
    [RelayCommand]
    public async Task InstallUpdate()
    {
        if (!App.Updates.HasStaged) return;
        // Streaming blocks the install outright; a call only asks, because rejoining a call is
        // cheaper than losing a stream.
        if (_s.Stream.IsLive || _s.Stream.Engine.IsBusy)
        {
            await AppDialog.TellAsync("You are streaming",
                "Stop the stream first: installing closes the app for a few seconds.", "OK");
            return;
        }
        if (_s.InACall
            && !await AppDialog.AskAsync("Install " + App.Updates.StagedVersion + " now?",
                "You are in a voice call (Talkie or Discord). The app closes for a few seconds " +
                "and comes back on this page; you have to join the call again.",
                "Install now", "Later"))
            return;
        // The app returns to the page passed here; Talkie and Discord are named from their flags
        // because a panel could have replaced ActivePage.
        await App.Updates.InstallStagedAsync(IsTalkie ? "talkie" : IsDiscord ? "discord" : ActivePage);
    }

    private void UpdateStatus()
    {
        // The status line checks in order: no pinning possible (one die with V-Cache everywhere,
        // or a reason), pinning handed to the other app, paused, and otherwise the active CCD with
        // its CPU range and enabled game count.
        var t = _s.Topology;
        StatusLine = !t.CanPin
            ? (t.AllCoresHaveVCache
                ? $"One die · every core has {t.Ccds[0].L3Bytes >> 20} MB 3D V-Cache · nothing to pin"
                : "Pinning unavailable: " + t.WhyCannotPin)
            : _s.PinningLeftToNormalApp
                ? "Pinning is left to MELVITRA HQ while it runs (beta)"
                : _s.Engine.Paused
                    ? "Pinning PAUSED"
                    : $"Pinning to CCD{t.VCacheCcd.Index} · CPUs {t.VCacheCcd.FirstCpu}-{t.VCacheCcd.LastCpu} · {t.VCacheCcd.L3Bytes >> 20} MB L3 · {_s.Doc.Games.Count(g => g.Enabled)} game(s) ON";

        IsStreaming = _s.Stream.IsLive || _s.Stream.Engine.IsBusy || _s.Stream.IsRetrying;
        // The pill exists only while live, starting or retrying; it shows "starting…" until the
        // engine reports a start time.
        StreamPill = !IsStreaming ? "" : (_s.Stream.TalkieRoom is { Length: > 0 } talkieRoom
            ? "LIVE in " + talkieRoom.ToUpperInvariant()
            : _s.Stream.LiveOn == Core.Streaming.Destination.Twitch
            ? "LIVE ON TWITCH"
            : _s.Stream.LiveOn == Core.Streaming.Destination.YouTube
                ? "LIVE ON YOUTUBE"
                : _s.Stream.IsPrivateLive ? "LIVE (PRIVATE)" : "LIVE ON THE SITE")
            + (_s.Stream.Engine.LiveSince is { } since ? " · " + Elapsed(DateTimeOffset.Now - since) : " · starting…");

        // LIVE with its elapsed time, then the voice channel when there is one:
        // "● LIVE · 0:45"
        var live = _s.Stream.IsLive
            ? (_s.Stream.Engine.LiveSince is { } s
                ? "● LIVE" + (_s.Stream.TalkieRoom is { } room ? " in " + room : _s.Stream.IsPrivateLive ? " (private)" : "")
                    + " · " + Elapsed(DateTimeOffset.Now - s)
                    + (_s.Stream.CoStreamingWith is { } co
                        ? " · co-streaming with " + co
                        : "")
                : "● LIVE · connecting…")
            : "";
        var voice = _s.Talkie.Voice;
        var talk = voice != null
            ? Core.Talkie.TalkieMessages.Banner(voice) + (voice.Deaf ? " · deafened" : voice.Muted ? " · muted" : "")
            : "";
        // The "   /   " separator appears only when both halves are present.
        BannerText = live.Length > 0 && talk.Length > 0 ? live + "   /   " + talk : live + talk;
    }
}
