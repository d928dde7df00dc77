using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Appearance;
using SynoNia.Core.Discord;
using SynoNia.Core.Notifications;
using SynoNia.Core.Pinning;
using SynoNia.Services;
using SynoNia.Streaming;
using SynoNia.Views;

namespace SynoNia.ViewModels;

public partial class SettingsViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    // The handlers this page puts on the services' events, taken off again in Dispose.
    private readonly Action<IReadOnlyList<PinAction>> _onTickGameMode, _onTickSensors;
    private readonly Action _onStream, _onDiscordServers, _onUpdates;

    // Settings shows one part at a time, like a page in TALKIE, and remembers it while you work.
    // When TALKIE or DISCORD is turned off and they were the open part, it falls back to MELVITRA HQ.
    private static string _lastSection = "talkie";

    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool closeToTray;
    [ObservableProperty] private bool openWindowAtStartup;
    [ObservableProperty] private bool paused;
    [ObservableProperty] private string legacyStatus = "Checking old watcher task…";
    [ObservableProperty] private bool legacyActive;
    [ObservableProperty] private bool scanOnStartup;
    [ObservableProperty] private bool autoUpdate;
    [ObservableProperty] private string updateStatus = "";
    [ObservableProperty] private string sensorStatus = "";
    [ObservableProperty] private bool sensorInstalled;
    [ObservableProperty] private string muteHotkey = "";
    [ObservableProperty] private string deafenHotkey = "";
    [ObservableProperty] private string pushToTalkHotkey = "";
    [ObservableProperty] private bool discordInBackground;

    /// <summary>Which part of Settings is open: talkie, discord, games, stream, hq, feedback or legal.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTalkieSection), nameof(IsDiscordSection),
     nameof(IsGamesSection), nameof(IsStreamSection), nameof(IsHqSection), nameof(IsFeedbackSection),
     nameof(IsLegalSection), nameof(SectionTitle))]
    private string section = _lastSection;

    /// <summary>Whether the TALKIE screens are shown at all. Off leaves them out of the window.</summary>
    [ObservableProperty] private bool useTalkie;

    /// <summary>Whether the DISCORD screens are shown at all.</summary>
    [ObservableProperty] private bool useDiscord;

    private bool _ready;

    /// <summary>TALKIE or DISCORD switched on or off: change the window bar, move off a removed app, and refresh the unread badges.</summary>
    private void SwitchApps()
    {
        // The constructor fills the backing fields directly, but this guard also keeps any change
        // made before setup ends from saving settings or touching the main window.
        if (!_ready) return;
        // Read before the settings are written below: Settings.HideDiscord still holds the old
        // value here, so this is true only when Discord was on and is now being switched off.
        // Moving it after the writes would always give false and the Discord view would never be
        // stopped.
        bool discordWasOn = !UseDiscord && !_s.Settings.HideDiscord;
        _s.Settings.HideTalkie = !UseTalkie;
        _s.Settings.HideDiscord = !UseDiscord;
        _s.SettingsStore.Save(_s.Settings);
        _s.Log.Log("settings: TALKIE " + (UseTalkie ? "on" : "off") + ", DISCORD " + (UseDiscord ? "on" : "off"));
        if (discordWasOn) _s.DiscordView.Stop();
        // Re-applied because the set of active shortcuts depends on which apps are on.
        App.Hotkeys?.Apply(); // TALKIE's mute / deafen shortcuts belong to TALKIE
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel.AppsSwitched();
        _s.Attention.RefreshUnread();
        // Runs after the bar is updated, so a part that was removed is not left open.
        if ((IsTalkieSection && !UseTalkie) || (IsDiscordSection && !UseDiscord)) Section = "hq";
    }

    /// <summary>True while Settings shows TALKIE's part.</summary>
    public bool IsTalkieSection => Section == "talkie";
    /// <summary>True while Settings shows DISCORD's part.</summary>
    public bool IsDiscordSection => Section == "discord";
    /// <summary>True while Settings shows the X3DGames part (how games share the CPU cores).</summary>
    public bool IsGamesSection => Section == "games";
    /// <summary>True while Settings shows the Stream part.</summary>
    public bool IsStreamSection => Section == "stream";
    /// <summary>True while Settings shows the MELVITRA HQ part.</summary>
    public bool IsHqSection => Section == "hq";
    /// <summary>True while Settings shows the feedback part.</summary>
    public bool IsFeedbackSection => Section == "feedback";
    /// <summary>True while Settings shows legal: the licences and the legal information.</summary>
    public bool IsLegalSection => Section == "legal";
    /// <summary>The heading of the open part.</summary>
    public string SectionTitle => Section switch
    {
        "talkie" => "TALKIE SETTINGS",
        "discord" => "DISCORD SETTINGS",
        "games" => "X3DGAMES SETTINGS",
        "stream" => "STREAM SETTINGS",
        "feedback" => "FEEDBACK AND IDEAS",
        "legal" => "LEGAL",
        _ => "MELVITRA HQ SETTINGS",
    };

    [RelayCommand]
    private void ShowSection(string which)
    {
        // TALKIE and DISCORD count only while switched on; any other or unknown name opens MELVITRA
        // HQ.
        bool available = (which == "talkie" && UseTalkie) || (which == "discord" && UseDiscord)
                         || which == "games" || which == "stream" || which == "feedback" || which == "legal";
        Section = available ? which : "hq";
    }

    /// <summary>The looks Settings > Appearance offers.</summary>
    public IReadOnlyList<ThemeChoice> ThemeChoices { get; }

    // One row per Discord action, with the shortcut that triggers it.
    public List<DiscordShortcutRow> DiscordShortcutRows { get; }

    /// <summary>The Discord actions that mean you: mute, camera, share.</summary>
    public List<DiscordShortcutRow> DiscordVoiceRows => DiscordShortcutRows.Where(r => DiscordActions.IsVoice(r.Id)).ToList();

    /// <summary>The Discord actions that go on elsewhere: sound, speech, reactions, settings, window.</summary>
    public List<DiscordShortcutRow> DiscordActionRows => DiscordShortcutRows.Where(r => !DiscordActions.IsVoice(r.Id)).ToList();

    /// <summary>Switch the look and keep it.</summary>
    [RelayCommand]
    private void ChooseTheme(string id)
    {
        // ById maps the given id to a known theme, and its Id is what gets stored, applied and
        // marked.
        _s.Settings.Theme = AppThemes.ById(id).Id;
        _s.SettingsStore.Save(_s.Settings);
        ThemeService.Apply(_s.Settings.Theme);
        foreach (var c in ThemeChoices) c.IsSelected = c.Id == _s.Settings.Theme;
        _s.Log.Log("theme: " + _s.Settings.Theme);
    }

    /// <summary>Keep a typed shortcut, check that it is not doing two things, and register it.</summary>
    /// <param name="which">"mute" or "deafen" for Talkie, "ptt" for push to talk, otherwise one shortcut row's tag.</param>
    public void SetHotkey(string which, string text)
    {
        var others = new List<(string which, string key)> { ("mute", MuteHotkey), ("deafen", DeafenHotkey), ("ptt", PushToTalkHotkey) };
        others.AddRange(DiscordShortcutRows.Select(r => (r.Tag, r.Hotkey)));
        // Empty text is left out of the check, so several cleared shortcuts never count as
        // clashing; a key the same entry already has does not count either.
        if (text.Length > 0 && others.Any(o => o.which != which && o.key == text))
        {
            HotkeyNote = text + " is already one of your other shortcuts.";
            return;
        }
        var row = DiscordShortcutRows.FirstOrDefault(r => r.Tag == which);
        switch (which)
        {
            case "mute": MuteHotkey = text; _s.Settings.TalkieMuteHotkey = text; break;
            case "deafen": DeafenHotkey = text; _s.Settings.TalkieDeafenHotkey = text; break;
            case "ptt": PushToTalkHotkey = text; _s.Settings.DiscordPushToTalkHotkey = text; break;
            default:
                // An unknown tag returns before anything is saved or re-registered, and HotkeyNote
                // is left as it was.
                if (row is null) return;
                row.Hotkey = text;
                // A cleared Discord shortcut is removed from the map rather than stored as an
                // empty string, so the constructor's GetValueOrDefault shows "" for it again.
                if (text.Length == 0) _s.Settings.DiscordShortcuts.Remove(row.Id);
                else _s.Settings.DiscordShortcuts[row.Id] = text;
                break;
        }
        _s.SettingsStore.Save(_s.Settings);
        // Apply returns the shortcuts it could not register; with no hotkey service there is
        // nothing to report, so the list is empty.
        var refused = App.Hotkeys?.Apply() ?? [];
        // Order matters: refused keys win over every success message, then removal, then a Discord
        // row, then push to talk, and Talkie mute or deafen last.
        HotkeyNote = refused.Count > 0 ? string.Join(" ", refused)
                   : text.Length == 0 ? "Shortcut removed."
                   : row is not null ? text + " now does \"" + row.Label + "\" in Discord, everywhere, also inside a game."
                   : which == "ptt" ? text + " is set. In DISCORD, set Discord's own push to talk to the same key once: User Settings, Voice & Video, Push to Talk, then record the keybind by pressing " + text + "."
                   : text + " is set for Talkie. It works everywhere, also inside a game, and Talkie plays a short tone.";
    }

    [ObservableProperty] private bool talkieSignedIn;
    [ObservableProperty] private string talkieAccountText = "";

    /// <summary>Show who is signed in, and whether feedback can go from the account or needs an email address.</summary>
    private void RefreshAccount()
    {
        var profile = _s.Stream.Profile;
        TalkieSignedIn = profile.SignedIn;
        TalkieAccountText = profile.SignedIn
            ? "Signed in as " + profile.Username
            : "Not signed in. TALKIE shows its sign-in screen, with Create an account and Forgot your password.";
        FeedbackNeedsEmail = !_s.Stream.CanSendAsAccount;
        FeedbackFrom = FeedbackNeedsEmail ? "" : "From your account: " + profile.Username + " (the answer goes to the email address of your account).";
    }

    /// <summary>Sign out of the account, after asking.</summary>
    [RelayCommand]
    private async Task TalkieSignOut()
    {
        if (!await AppDialog.AskAsync("Sign out?", "You sign out of your MELVITRA HQ account: TALKIE (you leave a voice room) and the Stream tab. Sign in again at any time, also with another account.", "Sign out", "Stay signed in"))
            return;
        await _s.Stream.SignOutAsync();
        RefreshAccount();
    }

    /// <summary>TALKIE does the signing in: it shows its sign-in screen.</summary>
    [RelayCommand]
    private void TalkieSignIn() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowTalkie();

    /// <summary>Create an account on the site.</summary>
    [RelayCommand]
    private void CreateAccount() => StrmSite.Open("#register");

    /// <summary>Forgot your password: it is reset on the site.</summary>
    [RelayCommand]
    private void ForgotPassword() => StrmSite.Open("#forgot");

    /// <summary>What the feedback tab offers to write about.</summary>
    public IReadOnlyList<FeedbackKindChoice> FeedbackKinds { get; } =
        Core.Streaming.Feedback.Kinds.Select(k => new FeedbackKindChoice(k.Item1, k.Item2)).ToList();

    [ObservableProperty] private FeedbackKindChoice? feedbackKind;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeedbackCount))] private string feedbackMessage = "";
    [ObservableProperty] private string feedbackEmail = "";
    [ObservableProperty] private bool feedbackNeedsEmail;
    [ObservableProperty] private string feedbackFrom = "";
    [ObservableProperty] private string feedbackStatus = "";
    [ObservableProperty] private bool feedbackSent;
    [ObservableProperty] private bool feedbackBusy;

    /// <summary>"61 / 4000": the box stops at the site's limit, so the count shows how much room is left.</summary>
    public string FeedbackCount => $"{FeedbackMessage.Trim().Length} / {Core.Streaming.Feedback.MaxLength}";

    [RelayCommand]
    private async Task SendFeedback()
    {
        // Reset first so an earlier success does not stay shown while this attempt is checked.
        FeedbackSent = false;
        string kind = FeedbackKind?.Id ?? "";
        // Problem returns null when the kind, message and email pass; otherwise its text becomes
        // the status and nothing is sent.
        string? wrong = Core.Streaming.Feedback.Problem(kind, FeedbackMessage, FeedbackEmail, !FeedbackNeedsEmail);
        if (wrong is not null) { FeedbackStatus = wrong; return; }
        FeedbackBusy = true;
        FeedbackStatus = "Sending…";
        try
        {
            // The email goes along only when the account cannot send for itself; otherwise null is
            // passed.
            await _s.Stream.SendFeedbackAsync(kind, FeedbackMessage, FeedbackNeedsEmail ? FeedbackEmail : null);
            FeedbackStatus = "Thank you! Your message is on its way to ValnoVia Software.";
            FeedbackSent = true;
            // The message is cleared only after a send that did not throw; on failure the text
            // stays so it can be sent again.
            FeedbackMessage = "";
        }
        catch (Exception ex) { FeedbackStatus = "Not sent: " + ex.Message; }
        finally { FeedbackBusy = false; }
    }

    /// <summary>Every part of the licence and legal screens, in order.</summary>
    public IReadOnlyList<Core.Legal.LegalSection> LegalSections => Core.Legal.LegalText.Sections;

    /// <summary>When the legal words were last brought up to date, shown at the top.</summary>
    public string LegalUpdated => "Last updated 22 September 2026";

    /// <summary>
    /// Save one of the embedded licence texts into Licences and open it
    /// in the standard reader, so its words are read and printed from there.
    /// </summary>
    [RelayCommand]
    private void OpenLicence(string name)
    {
        // The resource name is also used as the file name inside Licences; a missing resource does
        // nothing.
        using var stream = typeof(SettingsViewModel).Assembly.GetManifestResourceStream(name);
        if (stream is null) return;
        string folder = new Core.Storage.DataLayout(_s.DataDir).Licences;
        try
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // The file is rewritten each time, then opened by the shell with its default program.
            using (var file = File.Create(path)) stream.CopyTo(file);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>The same words, shown on the site.</summary>
    [RelayCommand]
    private void OpenLegalOnline()
    {
        try { Process.Start(new ProcessStartInfo("https://valnovia.example/legal") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Jump to the Stream settings page.</summary>
    [RelayCommand]
    private void OpenStreamSettings() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowStreamSettings();

    /// <summary>Jump to the Stream tab.</summary>
    [RelayCommand]
    private void OpenStreamPage() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ViewModel.ShowStream();

    [ObservableProperty] private DiscordSkin discordSkin;

    /// <summary>Every look, for the settings picker.</summary>
    public IReadOnlyList<DiscordSkin> DiscordSkinChoices => DiscordSkins.All;

    [ObservableProperty] private string discordServersButton = "";
    [ObservableProperty] private string discordServersNote = "";
    [ObservableProperty] private bool canConnectDiscordServers;
    [ObservableProperty] private bool hasDiscordServers;

    /// <summary>Show whether the Discord servers can be connected, are connected, and what last happened.</summary>
    private void ShowDiscordServersState()
    {
        var servers = _s.DiscordServers;
        CanConnectDiscordServers = DiscordServersService.CanConnect;
        DiscordServersButton = !DiscordServersService.CanConnect ? "Waiting for MELVITRA HQ's Discord app registration"
            : servers.Connected ? "Update my servers"
            : servers.HasServers ? "Connect again for new servers"
            : "Show my servers in Talkie";
        HasDiscordServers = servers.Connected || servers.HasServers;
        DiscordServersNote = servers.Status.Length > 0
            ? servers.Status
            : "Discord's own permission page asks whether MELVITRA HQ may see the list of your servers (names and icons only).";
    }

    /// <summary>Connect to Discord to list your servers, or update the list when already connected.</summary>
    [RelayCommand]
    private async Task ConnectDiscordServersAsync()
    {
        var servers = _s.DiscordServers;
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is null) return;
        // Turned off while the connect or refresh runs so it cannot start twice; the finally block
        // sets it again from the service, whether the call worked or threw.
        CanConnectDiscordServers = false;
        try
        {
            if (servers.Connected) await servers.RefreshAsync();
            else await servers.ConnectAsync(owner);
        }
        finally { ShowDiscordServersState(); }
    }

    /// <summary>Forget the connected Discord servers.</summary>
    [RelayCommand]
    private void ForgetDiscordServers() => _s.DiscordServers.Forget();

    /// <summary>What the shortcut boxes say on screen: a hint, or what last happened.</summary>
    [ObservableProperty] private string hotkeyNote = "";

    [ObservableProperty] private bool talkiePopups;

    // X3DGames: how much of the CPU MELVITRA HQ takes so the other cores stay free for the game.
    [ObservableProperty] private Choice? melvitraCores;
    [ObservableProperty] private string melvitraCpus = "";
    [ObservableProperty] private string melvitraCpusProblem = "";
    [ObservableProperty] private int backgroundCores;
    [ObservableProperty] private bool gameMode;
    [ObservableProperty] private bool gameModeEfficiency;
    [ObservableProperty] private string gameModeLeaveAlone = "";
    [ObservableProperty] private string cpuPlanText = "";
    [ObservableProperty] private string gameModeStatus = "";

    /// <summary>Where MELVITRA HQ's parts may run: the background CPUs, all cores, or CPUs typed in.</summary>
    public IReadOnlyList<Choice> MelvitraCoreChoices =>
    [
        new("automatic", "Automatic: the background CPUs " + CpuPlan.Cpus(_s.CpuPlan.BackgroundMask == 0 ? _s.Topology.AllCpusMask : _s.CpuPlan.BackgroundMask)),
        new("all", "All cores"),
        new("custom", "These CPUs:"),
    ];

    /// <summary>The numbers the background cores picker offers.</summary>
    public IReadOnlyList<int> BackgroundCoreChoices { get; } = new[] { 1, 2, 3 };

    /// <summary>There is a split to configure: more than one die, or real cache/frequency dies.</summary>
    public bool CanSplitCpu => _s.CpuPlan.CanSplit || (_s.Topology.CanPin && _s.Topology.Ccds.Count >= 2);
    /// <summary>A single die with everything equal: nothing can be offered, and this is said instead of a set of useless radios.</summary>
    public bool IsOneDie => !_s.Topology.CanPin || _s.Topology.Ccds.Count < 2;

    /// <summary>"These CPUs" mode: the box for typing which CPUs those are.</summary>
    public bool MelvitraCoresCustom => MelvitraCores?.Id == "custom";

    /// <summary>Apply the CPU settings to the live group, the game-mode engine and the pinning and say what is in force.</summary>
    private void CpuChanged()
    {
        _s.CpuSettingsChanged();
        RefreshCpuText();
    }

    private void RefreshCpuText()
    {
        var plan = _s.CpuPlan;
        CpuPlanText = plan.Explanation
                      + (plan.MelvitraMask != 0
                         ? " MELVITRA HQ's parts (TALKIE, Discord, the stream) run on CPUs " + CpuPlan.Cpus(plan.MelvitraMask) + "."
                         : " MELVITRA HQ's parts may run on every core.");
        RefreshGameModeStatus();
    }

    private void RefreshGameModeStatus()
    {
        var gm = _s.GameMode;
        GameModeStatus = !_s.CpuPlan.CanSplit ? ""
            : !_s.Settings.GameMode ? "Off."
            : !gm.Active ? "Waiting for one of your games to start."
            : $"On now: {gm.Changes.Count} program{(gm.Changes.Count == 1 ? "" : "s")} moved, {gm.Changes.Count(c => c.Quiet)} in Efficiency mode. All goes back when the game ends.";
    }

    [ObservableProperty] private NoticeSound noticeSound = NoticeSounds.ById(null);
    [ObservableProperty] private int noticeVolume;
    [ObservableProperty] private bool discordPopups;

    /// <summary>Every note sound TALKIE can play, for the picker.</summary>
    public IReadOnlyList<NoticeSound> NoticeSoundChoices => NoticeSounds.All;

    /// <summary>Hear the picked sound at the chosen level, without waiting for a note to arrive.</summary>
    [RelayCommand]
    private void HearNoticeSound() => _s.Attention.Sounds.Play(_s.Settings.NoticeSound, _s.Settings.NoticeVolume);

    /// <summary>Whether the temperature helper can be offered at all.</summary>
    public bool SensorHelperAvailable => SensorHelper.IsAvailable;

    partial void OnSectionChanged(string value)
    {
        // Static, so the next Settings window opens on the same part.
        _lastSection = value;
        HotkeyNote = "";
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        try
        {
            if (value) StartupRegistration.Enable();
            else StartupRegistration.Disable();
        }
        catch (Exception ex) { _s.Log.Log("startup registration failed: " + ex.Message); }
    }

    partial void OnCloseToTrayChanged(bool value)
    {
        _s.Settings.CloseToTray = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnOpenWindowAtStartupChanged(bool value)
    {
        _s.Settings.OpenWindowAtStartup = value;
        _s.SettingsStore.Save(_s.Settings);
        // Keep the run entry command line in step so the next logon matches the setting
        try { if (value && StartupRegistration.IsEnabled()) StartupRegistration.Enable(); }
        catch (Exception ex) { _s.Log.Log("startup registration failed: " + ex.Message); }
    }

    partial void OnPausedChanged(bool value)
    {
        // SetPaused runs only when the value differs from the stored one.
        if (value != _s.Settings.Paused) _s.SetPaused(value);
    }

    partial void OnScanOnStartupChanged(bool value)
    {
        _s.Settings.ScanOnStartup = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        _s.Settings.AutoUpdate = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnDiscordInBackgroundChanged(bool value)
    {
        _s.Settings.DiscordInBackground = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnUseTalkieChanged(bool value) => SwitchApps();

    partial void OnUseDiscordChanged(bool value) => SwitchApps();

    partial void OnDiscordSkinChanged(DiscordSkin value)
    {
        // Skips a null pick or one that matches the stored skin, so choosing the same look again
        // neither saves nor refreshes the view.
        if (value is null || value.Id == _s.Settings.DiscordSkin) return;
        _s.Settings.DiscordSkin = value.Id;
        _s.SettingsStore.Save(_s.Settings);
        _s.DiscordView.RefreshLook();
    }

    partial void OnTalkiePopupsChanged(bool value)
    {
        _s.Settings.TalkiePopups = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnMelvitraCoresChanged(Choice? value)
    {
        OnPropertyChanged(nameof(MelvitraCoresCustom));
        if (!_ready || value is null) return;
        _s.Settings.MelvitraCores = value.Id;
        CpuChanged();
    }

    partial void OnMelvitraCpusChanged(string value)
    {
        // An empty box is not a problem, so it is saved as an empty string; a non-empty box is
        // saved only when ParseCpus accepts it for this CPU count. With 32 logical CPUs the hint
        // reads "0 to 31".
        MelvitraCpusProblem = value.Trim().Length == 0 || CpuPlan.ParseCpus(value, _s.Topology.LogicalCpuCount) is not null
                          ? ""
                          : $"Type CPUs this PC has, like 24-31 or 16, 18, 20 (0 to {_s.Topology.LogicalCpuCount - 1})";
        // A rejected entry leaves the last valid setting in force.
        if (!_ready || MelvitraCpusProblem.Length > 0) return;
        _s.Settings.MelvitraCpus = value.Trim();
        CpuChanged();
    }

    partial void OnBackgroundCoresChanged(int value)
    {
        if (!_ready) return;
        _s.Settings.BackgroundCores = value;
        CpuChanged();
    }

    partial void OnGameModeChanged(bool value)
    {
        if (!_ready) return;
        _s.Settings.GameMode = value;
        CpuChanged();
    }

    partial void OnGameModeEfficiencyChanged(bool value)
    {
        if (!_ready) return;
        _s.Settings.GameModeEfficiency = value;
        CpuChanged();
    }

    partial void OnGameModeLeaveAloneChanged(string value)
    {
        if (!_ready) return;
        // Splits on commas, semicolons and new lines and drops empty or blank parts, so "a, b;;c"
        // becomes a, b and c.
        _s.Settings.GameModeLeaveAlone = value.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        CpuChanged();
    }

    partial void OnNoticeSoundChanged(NoticeSound value)
    {
        // Picking a sound also plays it, at the saved volume.
        if (value is null || !_ready) return;
        _s.Settings.NoticeSound = value.Id;
        _s.SettingsStore.Save(_s.Settings);
        _s.Attention.Sounds.Play(value.Id, _s.Settings.NoticeVolume);
    }

    partial void OnNoticeVolumeChanged(int value)
    {
        if (!_ready) return;
        _s.Settings.NoticeVolume = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    partial void OnDiscordPopupsChanged(bool value)
    {
        _s.Settings.DiscordPopups = value;
        _s.SettingsStore.Save(_s.Settings);
    }

    /// <summary>One option in a picker: its id and what it says.</summary>
    public sealed record Choice(string Id, string Name) { public override string ToString() => Name; }

    public SettingsViewModel(AppServices s)
    {
        _s = s;
        startWithWindows = StartupRegistration.IsEnabled();
        closeToTray = s.Settings.CloseToTray;
        openWindowAtStartup = s.Settings.OpenWindowAtStartup;
        paused = s.Settings.Paused;
        scanOnStartup = s.Settings.ScanOnStartup;
        autoUpdate = s.Settings.AutoUpdate;
        muteHotkey = s.Settings.TalkieMuteHotkey;
        talkiePopups = s.Settings.TalkiePopups;
        // A stored id that matches no choice falls back to the first choice, automatic.
        melvitraCores = MelvitraCoreChoices.FirstOrDefault(c => c.Id == s.Settings.MelvitraCores) ?? MelvitraCoreChoices[0];
        melvitraCpus = s.Settings.MelvitraCpus;
        // Kept within 1 to 3 to match BackgroundCoreChoices; a stored 5 shows as 3.
        backgroundCores = Math.Clamp(s.Settings.BackgroundCores, 1, 3);
        gameMode = s.Settings.GameMode;
        gameModeEfficiency = s.Settings.GameModeEfficiency;
        gameModeLeaveAlone = string.Join(", ", s.Settings.GameModeLeaveAlone);
        RefreshCpuText();
        // Ticked may be raised off the UI thread, so the status is updated through the dispatcher.
        s.Ticked += _onTickGameMode = _ => Application.Current?.Dispatcher.BeginInvoke(RefreshGameModeStatus);
        noticeSound = NoticeSounds.ById(s.Settings.NoticeSound);
        // Kept within 0 to 100, so a stored 150 shows as 100.
        noticeVolume = Math.Clamp(s.Settings.NoticeVolume, 0, 100);
        discordPopups = s.Settings.DiscordPopups;
        deafenHotkey = s.Settings.TalkieDeafenHotkey;
        pushToTalkHotkey = s.Settings.DiscordPushToTalkHotkey;
        discordInBackground = s.Settings.DiscordInBackground;
        feedbackKind = FeedbackKinds[0];

        // The theme choices mark the one in force and are re-marked when another is picked.
        var themes = new List<ThemeChoice>();
        themes.AddRange(AppThemes.All.Select(t => new ThemeChoice(t)));
        ThemeChoices = new ReadOnlyCollection<ThemeChoice>(themes);
        foreach (var c in themes) c.IsSelected = c.Id == AppThemes.ById(s.Settings.Theme).Id;

        RefreshAccount();
        // Stream changes are moved onto the UI thread before the account text is refreshed.
        s.Stream.Changed += _onStream = () => Application.Current?.Dispatcher.BeginInvoke(RefreshAccount);
        // With no assembly version, 0.0.0 is shown.
        VersionText = "MELVITRA HQ " + Core.Edition.DisplayVersion(typeof(SettingsViewModel).Assembly.GetName().Version ?? new Version(0, 0, 0));

        useTalkie = !s.Settings.HideTalkie;
        useDiscord = !s.Settings.HideDiscord;
        // Set on the field, not the property, so OnSectionChanged does not run during
        // construction; _lastSection keeps the remembered part, and the fallback applies only to
        // this window.
        if ((section == "talkie" && !useTalkie) || (section == "discord" && !useDiscord)) section = "hq";
        ShowDiscordServersState();
        s.DiscordServers.Changed += _onDiscordServers = () => Application.Current.Dispatcher.BeginInvoke(ShowDiscordServersState);

        DiscordShortcutRows = Core.Discord.DiscordActions.All
            .Select(a => new DiscordShortcutRow(a.Id, a.Label,
                s.Settings.DiscordShortcuts.GetValueOrDefault(a.Id, "")))
            .ToList();
        discordSkin = DiscordSkins.All.FirstOrDefault(k => k.Id == s.Settings.DiscordSkin) ?? DiscordSkins.All[0];

        // Reflect the update status and keep it live
        updateStatus = App.Updates.Status;
        App.Updates.StatusChanged += _onUpdates = () =>
            Application.Current.Dispatcher.BeginInvoke(() => UpdateStatus = App.Updates.Status);

        RefreshSensorsAsync();
        s.Ticked += _onTickSensors = _ => Application.Current.Dispatcher.BeginInvoke(RefreshSensorText);
        RefreshLegacyAsync();
        // Set last, so the change handlers above only act on changes made by the user.
        _ready = true;
    }

    /// <summary>The panel closed: the services' events no longer reach this page.</summary>
    public void Dispose()
    {
        _s.Ticked -= _onTickGameMode;
        _s.Ticked -= _onTickSensors;
        _s.Stream.Changed -= _onStream;
        _s.DiscordServers.Changed -= _onDiscordServers;
        App.Updates.StatusChanged -= _onUpdates;
    }

    /// <summary>The version in the footer, like "MELVITRA HQ 2.0".</summary>
    public string VersionText { get; }

    /// <summary>The folder with the settings and logs, shown where the find-again buttons are.</summary>
    public string DataDir => _s.DataDir;
    /// <summary>The folder the program files are in.</summary>
    public string ProgramDir => Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;

    /// <summary>Check for a new version now.</summary>
    [RelayCommand]
    public Task CheckNow() => App.Updates.CheckAsync();

    /// <summary>The CPU temperature the helper reports, or why it is not shown.</summary>
    private void RefreshSensorText()
    {
        string temp = SensorText.CpuTemperature(new SynoNia.Win32.SensorsFileSource(new Core.Storage.DataLayout(_s.DataDir).Sensors).Read());
        // Order matters: the old-task message wins, then not installed, then outdated; only an
        // installed, current helper shows the bare temperature.
        SensorStatus = _sensorOldTask ? "MELVITRA HQ 2.0 keeps the helper in a folder only administrators can change (before, it ran from your own user folder). Press Enable once (Windows asks for permission) and the CPU temperature is back."
            : !SensorInstalled ? "Not enabled. Uses AMD's signed Ryzen Master driver, bundled with the app. One admin prompt installs the helper into a protected folder and makes its task, which runs at logon with highest privileges."
            : _sensorOutdated ? temp + " · A newer helper came with this update: press Repair once to use it."
            : temp;
    }

    /// <summary>Check whether the helper is installed, only left over from an old version, or outdated.</summary>
    public async Task RefreshSensorsAsync()
    {
        (bool installed, bool oldTask, bool outdated) = await Task.Run(() =>
        {
            bool present = SensorHelper.IsInstalled();
            // The old-task check runs only when the helper is missing, and the up-to-date check
            // only when it is present, so oldTask and outdated are never both true.
            return (present, !present && SensorHelper.OnlyOldTask(), present && !SensorHelper.IsUpToDate());
        });
        SensorInstalled = installed;
        _sensorOldTask = oldTask;
        _sensorOutdated = outdated;
        RefreshSensorText();
    }

    private bool _sensorOldTask;
    private bool _sensorOutdated;

    /// <summary>Turn the sensors on: once, with an admin prompt that also runs the helper right away.</summary>
    [RelayCommand]
    public async Task EnableSensors()
    {
        // AMD's SDK licence must be accepted once before the helper is installed.
        if (!_s.Settings.AmdSdkLicenseAccepted)
        {
            var dialog = new LicenseDialog(SensorHelper.LicenseText() ?? "AMD's licence text is missing from this build.")
            { Owner = Application.Current.MainWindow! };
            if (dialog.ShowDialog() != true) { _s.Log.Log("AMD SDK licence declined; sensors not enabled"); return; }
            _s.Settings.AmdSdkLicenseAccepted = true;
            _s.SettingsStore.Save(_s.Settings);
            _s.Log.Log("AMD SDK licence accepted");
        }

        bool ok = await Task.Run(() => SensorHelper.TryEnableElevated(_s.DataDir));
        _s.Log.Log(ok ? "sensor helper task created and started" : "sensor helper enable refused or failed");
        // Waits before checking again so the helper just started has time to register its task.
        await Task.Delay(3000);
        await RefreshSensorsAsync();
    }

    /// <summary>Turn the sensors off: remove the task.</summary>
    [RelayCommand]
    public async Task DisableSensors()
    {
        bool ok = await Task.Run(() => SensorHelper.TryDisableElevated(_s.DataDir));
        _s.Log.Log(ok ? "sensor helper task removed" : "sensor helper disable refused or failed");
        await RefreshSensorsAsync();
    }

    /// <summary>Fix a helper that is outdated or unusable: remove, reinstall and start it, with one admin prompt.</summary>
    [RelayCommand]
    public async Task RepairSensors()
    {
        SensorStatus = "Repairing the temperature helper…";
        bool ok = await Task.Run(() => SensorHelper.TryRepairElevated(_s.DataDir));
        _s.Log.Log(ok ? "sensor helper repaired" : "sensor helper repair refused or failed");
        // A check made at once would still see no reading.
        await Task.Delay(6000); // the helper warms up, then the first reading arrives
        await RefreshSensorsAsync();
        // The check runs even after a failure, so the status shows the real state before the
        // dialog appears.
        if (!ok)
            AppDialog.Tell("The repair did not run", "Windows refused the admin prompt, or the helper could not be reached. Try again, or restart the PC.");
    }

    /// <summary>Save the AMD SDK licence into the licence folder and open it, so its terms can be read and kept.</summary>
    [RelayCommand]
    public void OpenAmdLicense()
    {
        string? text = SensorHelper.LicenseText();
        if (text is null) return;
        string folder = new Core.Storage.DataLayout(_s.DataDir).Licences;
        string path = Path.Combine(folder, "LICENSE-AMD-Ryzen-Master-Monitoring-SDK.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Is the Pin games to X3D CCD Task Scheduler task still present and running?</summary>
    public async Task RefreshLegacyAsync()
    {
        string? status = await Task.Run(LegacyTask.QueryStatus);
        // Null means the task was not found; any status other than "Disabled", in any letter case,
        // counts as active.
        LegacyActive = status != null && !status.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
        LegacyStatus = status == null
            ? "Old watcher task \"Pin games to X3D CCD\" not found."
            : $"Old watcher task \"Pin games to X3D CCD\": {status}.";
    }

    /// <summary>Stop and disable the old watcher task now (one admin prompt), then re-check.</summary>
    [RelayCommand]
    public async Task TakeOver()
    {
        bool ok = await Task.Run(LegacyTask.TryDisableElevated);
        _s.Log.Log(ok ? "legacy task stopped and disabled" : "legacy task takeover refused or failed");
        // LegacyTaskHandled is set only when disabling worked; a refused prompt leaves it as it
        // was.
        if (ok) { _s.Settings.LegacyTaskHandled = true; _s.SettingsStore.Save(_s.Settings); }
        await RefreshLegacyAsync();
    }

    /// <summary>Open the log file in the default text editor.</summary>
    [RelayCommand]
    public void OpenLog()
    {
        if (File.Exists(_s.Log.FilePath))
            Process.Start(new ProcessStartInfo(_s.Log.FilePath) { UseShellExecute = true });
    }

    /// <summary>Open the data folder in Explorer.</summary>
    [RelayCommand]
    public void OpenDataFolder() => Process.Start("explorer.exe", _s.DataDir);

    /// <summary>Give back every running game's cores. Pinning resumes on the next tick unless paused.</summary>
    [RelayCommand]
    public void ReleaseAll()
    {
        // Cores are given back now; pinning starts again on the next tick unless paused.
        var actions = _s.Engine.ReleaseAll(_s.Doc.Games);
        foreach (var a in actions) _s.Log.Log("release: " + AppServices.Describe(a));
        AppDialog.Tell("All cores given back", "Every running game got all cores back. Pinning starts again on the next tick unless it is paused.");
    }
}
