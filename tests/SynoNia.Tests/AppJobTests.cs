/*
 * Drives AppServices end to end over a temporary data folder. Build wires folder-backed documents,
 * a parsed two-die topology and fake process and tweak layers into AppServices.Create. Each test
 * then calls one job and checks the live state as well as what a fresh Build or store reads back
 * from the same folder, which shows the change was written and not just held. Update and ffmpeg
 * downloads come from SiteStandIn, started over a folder the test fills, so every network job
 * reads local files.
 */
using SynoNia.Core.Checkup;
using SynoNia.Core.Games;
using SynoNia.Core.Pinning;
using SynoNia.Core.Storage;
using SynoNia.Core.Talkie;
using SynoNia.Core.Topology;
using SynoNia.Services;
using SynoNia.Storage;

namespace SynoNia.Tests;

/// <summary>The app's jobs from where the program starts them: AppServices over a data folder and a
/// pretend two-die CPU (CPUs 0-7 on the V-Cache die), then the job's own call.</summary>
public class AppJobTests
{
    /// <summary>
    /// Every test that needs the app goes through here, and pinning to the V-Cache die yields
    /// 0x00FF, CPUs 0-7. facts is handed to AppServices.Create, and the checkup test uses it to
    /// supply fixed system facts.
    /// </summary>
    internal static AppServices Build(TempDir dir, FakeProcesses? procs = null, GameModeTests.FakeTweaks? tweaks = null,
        Func<HashSet<string>?, SystemFacts>? facts = null) =>
        AppServices.Create(dir.Path, new FolderDocs(dir.Path), CpuTopology.Parse(TopologyTests.Buffer((0, 4, 96), (8, 4, 32)), 16),
            procs ?? new FakeProcesses(), tweaks ?? new GameModeTests.FakeTweaks(), facts);

    [Fact]
    public void AddGame_SavesTheList_AndFillsInAGameAlreadyThere()
    {
        using var dir = new TempDir();
        var s = Build(dir);
        var changed = 0;
        s.GamesChanged += () => changed++;

        s.AddGame(new GameEntry { Name = "alpha", ProcessName = "alpha" });
        // The second entry's process name differs only in case, ALPHA, yet it lands on the first
        // entry: the reload finds one game carrying this call's name and path.
        var entry = s.AddGame(new GameEntry { Name = "Alpha Strike", ProcessName = "ALPHA", ExePath = "/games/Alpha/alpha.exe" });

        // Building again over the same folder reads the saved list, so this checks the disk copy
        // rather than the live one.
        var saved = Assert.Single(Build(dir).Doc.Games);
        Assert.Equal((entry.Id, "Alpha Strike", "/games/Alpha/alpha.exe"), (saved.Id, saved.Name, saved.ExePath));
        // There is one GamesChanged per AddGame, counting the call that filled in an existing
        // entry.
        Assert.Equal(2, changed);
    }

    [Fact]
    public void RunScan_SortsWhatTheScanFoldersHold_AndAddsNothing()
    {
        using var dir = new TempDir();
        // Alpha has one exe, Beta has two, and Gamma is already a game, giving one case for each
        // bucket of the scan result.
        dir.File("library/Alpha/Alpha.exe");
        dir.File("library/Beta/one.exe");
        dir.File("library/Beta/two.exe");
        dir.File("library/Gamma/Gamma.exe");
        var s = Build(dir);
        // The scan is aimed at the temporary library before RunScan reads the settings.
        s.Settings.ScanFolders = [Path.Combine(dir.Path, "library")];
        s.Settings.ScanFoldersSeeded = true;
        s.AddGame(new GameEntry { Name = "Gamma", ProcessName = "gamma" });

        var res = s.RunScan();

        // A folder with a single exe becomes a new candidate from source Folder. Beta's two exes
        // become one pending choice with two candidates, and Gamma is reported as already added.
        var alpha = Assert.Single(res.New);
        Assert.Equal(("Alpha", "Folder"), (alpha.Name, alpha.Source));
        Assert.Equal(2, Assert.Single(s.PendingChoices).Candidates.Count);
        Assert.Equal("Gamma", Assert.Single(res.AlreadyAdded).Name);
        Assert.Empty(s.LastScanErrors);
        // RunScan only reports, so the saved list still holds just Gamma.
        Assert.Single(s.Doc.Games);
    }

    [Fact]
    public void Tick_PinsAnEnabledGameToTheVCacheDie_AndPausingHandsItBack()
    {
        using var dir = new TempDir();
        var procs = new FakeProcesses();
        // Pid 10 starts on all 16 CPUs, mask 0xFFFF.
        procs.Procs.Add(new(10, "alpha", 0xFFFF, null));
        var s = Build(dir, procs);
        // The game is added disabled, so nothing is pinned until SetEnabled, whose tick is
        // captured through Ticked.
        var game = s.AddGame(new GameEntry { Name = "Alpha", ProcessName = "alpha", Enabled = false });
        IReadOnlyList<PinAction> ticked = [];
        s.Ticked += actions => ticked = actions;

        s.SetEnabled(game, true);

        // The tick holds one action moving pid 10 from 0xFFFF to 0x00FF, the V-Cache die's CPUs
        // 0-7, and the fake process now holds that mask.
        Assert.Equal((10, 0xFFFFUL, 0x00FFUL, true), ticked.Select(a => (a.Pid, a.From, a.To, a.Success)).Single());
        Assert.Equal(0x00FFUL, procs.Procs[0].Mask);

        // Pausing restores the mask the process had before pinning and saves Paused, which a fresh
        // SettingsStore reads back.
        s.SetPaused(true);

        Assert.Equal(0xFFFFUL, procs.Procs[0].Mask);
        Assert.True(new SettingsStore(new FolderDocs(dir.Path)).Load().Paused);
    }

    [Fact]
    public void GameMode_MovesTheRestAsideWhileAGameRuns_AndSwitchingItOffPutsItBack()
    {
        using var dir = new TempDir();
        var procs = new FakeProcesses();
        procs.Procs.Add(new(1, "alpha", 0xFFFF, null));
        var tweaks = new GameModeTests.FakeTweaks();
        // The tweak layer holds the game's own exe and one other program, and only the other
        // program is expected to be moved and quieted.
        tweaks.Add(1, "alpha.exe");
        tweaks.Add(2, "Discord.exe");
        var s = Build(dir, procs, tweaks);
        var changes = Path.Combine(dir.Path, "gamemode-changes.json");
        // Game mode is switched on in settings and applied through CpuSettingsChanged, the same
        // call that later switches it off.
        s.Settings.GameMode = true;
        s.CpuSettingsChanged();

        // Adding a game whose process is running is what makes game mode active here.
        s.AddGame(new GameEntry { Name = "Alpha", ProcessName = "alpha" });

        Assert.True(s.GameMode.Active);
        // Pid 2 leaves 0xFFFF for the plan's background mask, while the game's pid 1 keeps 0xFFFF
        // on the tweak layer. Pid 2 is also the only quieted process.
        Assert.NotEqual(0xFFFFUL, tweaks.Procs[2].Mask);
        Assert.Equal((s.CpuPlan.BackgroundMask, 0xFFFFUL), (tweaks.Procs[2].Mask, tweaks.Procs[1].Mask));
        Assert.Equal([2], tweaks.Quiet);
        // gamemode-changes.json holds the changes while game mode is active and is gone once they
        // are undone.
        Assert.True(File.Exists(changes));

        // Turning game mode off restores pid 2's mask and its quiet state.
        s.Settings.GameMode = false;
        s.CpuSettingsChanged();

        Assert.False(s.GameMode.Active);
        Assert.Equal(0xFFFFUL, tweaks.Procs[2].Mask);
        Assert.Empty(tweaks.Quiet);
        Assert.False(File.Exists(changes));
    }

    [Fact]
    public async Task CheckupRefresh_JudgesTheFactsGathered_AndAnIgnoredItemStaysIgnored()
    {
        using var dir = new TempDir();
        // The callback ignores its argument and returns fixed facts: DualCcdX3d with no V-Cache
        // driver, and game mode off.
        var s = Build(dir, facts: _ => new SystemFacts { GameModeOn = false, DualCcdX3d = true, VCacheDriver = false, PpmProvisioning = true });
        // The driver feed comes from the maker's server.
        s.Checkup.Journal.DriverNotices = false;

        await s.Checkup.RefreshAsync();

        // The missing V-Cache driver rates Attention and game mode off rates only Tip. That
        // Attention makes the dot urgent, and the refresh stamps CheckedAt.
        Assert.Equal(CheckState.Attention, s.Checkup.Results.Single(r => r.Id == "vcachedrivers").State);
        Assert.Equal(CheckState.Tip, s.Checkup.Results.Single(r => r.Id == "gamemode").State);
        Assert.True(s.Checkup.DotIsUrgent);
        Assert.NotNull(s.Checkup.CheckedAt);

        // Ignoring the one Attention item clears the urgency and is written to the checkup journal
        // on disk.
        s.Checkup.SetIgnored("vcachedrivers", true);

        Assert.False(s.Checkup.DotIsUrgent);
        Assert.Contains("vcachedrivers", CheckupJournal.Load(new FolderDocs(dir.Path)).Ignored);
    }

    [Fact]
    public async Task UpdateCheck_StagesANewerVersion_AndWaitsForTheCallToEnd()
    {
        using var dir = new TempDir();
        const string setup = "the new setup";
        // The manifest names version 99.0.0 and a setup file beside it in the folder SiteStandIn
        // serves.
        dir.File("dl/latest.yml", "version: 99.0.0\nfile: setup.exe");
        dir.File("dl/setup.exe", setup);
        await using var site = await SiteStandIn.StartAsync(Path.Combine(dir.Path, "dl"));
        var s = Build(dir);
        s.Settings.UpdateUrl = site.Urls.Single() + "/x3d/dl/latest.yml";
        // A voice call holds the install back; installing would end the app.
        s.Talkie.SetVoice(new TalkiePageMessage { Type = "voice", Connected = true, Room = "Lobby", ChannelId = 7 });
        // Notify is the hook that would start installing, and it must stay uncalled while the
        // voice call set above is connected.
        using var updates = new UpdateService(s);
        var installing = false;
        updates.Notify = (_, _) => installing = true;

        await updates.CheckAsync();

        Assert.True(updates.HasStaged);
        // The staged version reads 99.0 from the manifest's 99.0.0, and the setup bytes land in
        // the data folder's updates subfolder.
        Assert.Equal("99.0", updates.StagedVersion);
        Assert.Equal(setup, File.ReadAllText(Path.Combine(dir.Path, "updates", "setup.exe")));
        Assert.False(installing);
    }

    [Fact]
    public async Task FfmpegInstall_UnpacksTheArchiveTheManifestNames()
    {
        using var dir = new TempDir();
        // The test builds a zip holding bin/ffmpeg.exe and a manifest naming it, served the same
        // way as the update files.
        dir.File("pack/bin/ffmpeg.exe", "ffmpeg");
        Directory.CreateDirectory(Path.Combine(dir.Path, "dl"));
        System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(dir.Path, "pack"), Path.Combine(dir.Path, "dl", "ffmpeg.zip"));
        dir.File("dl/ffmpeg.yml", "version: 7.1.0\nfile: ffmpeg.zip");
        await using var site = await SiteStandIn.StartAsync(Path.Combine(dir.Path, "dl"));
        using var http = new HttpClient();

        // The check below expects the archive's bin folder, unpacked, under DataLayout.Ffmpeg in
        // the data folder passed here.
        await Streaming.FfmpegLocator.InstallAsync(http, site.Urls.Single() + "/x3d/dl/ffmpeg.yml", dir.Path, new Progress<double>());

        Assert.Equal("ffmpeg", File.ReadAllText(Path.Combine(new DataLayout(dir.Path).Ffmpeg, "bin", "ffmpeg.exe")));
    }

    [Fact]
    public void MigrateTest_MovesTheOldPlacesOfACopy_AndReportsNothingLost()
    {
        using var copy = new TempDir();
        // This copy is laid out the old way: a settings document, browser data in webview, and a
        // log at the top level.
        new FolderDocs(copy.Path).Write(DocNames.Settings, """{"Theme":"blue"}""");
        copy.File("webview/Local State", "talkie");
        copy.File("pinner.log", "log");
        var said = new List<string>();

        // Run gets the copy's folder, a version and a sink for messages, and its last message sums
        // up the check.
        var problems = MigrationCheck.Run(copy.Path, new Version(1, 0, 0), said.Add);

        Assert.Empty(problems);
        // The browser data has moved to DataLayout.TalkieBrowser with its content intact.
        Assert.Equal("talkie", File.ReadAllText(Path.Combine(new DataLayout(copy.Path).TalkieBrowser, "Local State")));
        Assert.Equal("migrate-test: passed (2 move(s) checked, documents unchanged)", said[^1]);
        // A folder that does not exist reports problems instead of passing.
        Assert.NotEmpty(MigrationCheck.Run(Path.Combine(copy.Path, "missing"), new Version(1, 0, 0), said.Add));
    }
}
