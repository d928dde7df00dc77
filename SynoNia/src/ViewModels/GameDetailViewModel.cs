/*
 * Drives the Monitor page for one game. The constructor loads the art, builds one
 * CcdGroupViewModel per die from the topology, and starts a loop that samples telemetry for the
 * game about once a second. Each snapshot is pushed into the live text fields, the die groups, the
 * verdict and the log tail. Sampling runs on the thread pool, while Apply runs after the await, on
 * the context the loop started from. The loop and Dispose share one CancellationTokenSource, and
 * toggling Enabled writes back through AppServices.SetEnabled.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Games;
using SynoNia.Core.Telemetry;
using SynoNia.Core.Topology;
using SynoNia.Services;

namespace SynoNia.ViewModels;

/// <summary>The Monitor page for one game. Owns its polling loop for exactly as long as the page is open;
/// <see cref="Dispose"/> stops it.</summary>
public partial class GameDetailViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Bytes per GiB; for example, 17179869184 bytes divides to 16.0.
    /// </summary>
    private const double GB = 1024.0 * 1024 * 1024;

    private readonly AppServices _s;
    private readonly CancellationTokenSource _cts = new();

    public GameEntry Entry { get; }
    public string Name => Entry.Name;
    public string ExePath => Entry.ExePath;
    public string ProcessName => Entry.ProcessName + ".exe";

    [ObservableProperty] private ImageSource? art;
    [ObservableProperty] private bool enabled;

    /// <summary>"33 h played · Steam · last played 3 days ago", or "Not played yet" before anything has been
    /// recorded.</summary>
    public string PlaytimeText
    {
        get
        {
            // Zero or negative minutes counts as never played, so no source or last-played suffix
            // is shown.
            if (Entry.TotalMinutes <= 0)
                return "Not played yet (this app starts counting the first time you play it)";

            var source = Entry.PlaytimeSource.Length > 0 ? $" · {Entry.PlaytimeSource}" : "";
            var last = Entry.LastPlayedAt is { } t ? $" · last played {GameTileViewModel.Ago(t)}" : "";
            return $"{SteamPlaytime.Hours(Entry.TotalMinutes)} played{source}{last}";
        }
    }

    /// <summary>
    /// Real art fills the area and is cropped, while the fallback image is scaled whole and capped
    /// at 128 by ArtMaxSize.
    /// </summary>
    public Stretch ArtStretch => HasArt ? Stretch.UniformToFill : Stretch.Uniform;
    public double ArtMaxSize => HasArt ? double.PositiveInfinity : 128;
    private bool HasArt => Entry.ArtPath is not null && File.Exists(Entry.ArtPath);

    public bool CanPin => _s.Topology.CanPin;
    public string PinLabel => $"Pin to {_s.Topology.GameDieName}";

    // ---- live numbers ----

    [ObservableProperty] private string cpuText = "CPU –";
    [ObservableProperty] private string gpuText = "GPU –";
    [ObservableProperty] private string ramText = "RAM –";
    [ObservableProperty] private string vramText = "VRAM –";
    [ObservableProperty] private string gameText = "Not running";
    [ObservableProperty] private string affinityText = "";

    [ObservableProperty] private string verdictHeadline = "…";
    [ObservableProperty] private string verdictDetail = "";
    [ObservableProperty] private System.Windows.Media.Brush verdictBrush = System.Windows.Media.Brushes.Gray;

    public ObservableCollection<CcdGroupViewModel> Groups { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    public GameDetailViewModel(AppServices s, GameEntry entry)
    {
        _s = s;
        Entry = entry;
        // Assigning the backing field rather than the property skips OnEnabledChanged, so
        // construction does not call SetEnabled.
        enabled = entry.Enabled;
        Art = ArtLoader.Load(entry);

        foreach (var c in s.Topology.Ccds)
            Groups.Add(new CcdGroupViewModel(c,
                isVCache: s.Topology.CanPin ? s.Topology.IsGameDie(c) : s.Topology.IsVCacheDie(c),
                dieCount: s.Topology.Ccds.Count,
                vcacheCpu: s.Topology.PreferredDieIsVCache));

        // The task is not awaited: the loop runs until Dispose cancels _cts, and its exceptions
        // are handled inside Loop.
        _ = Loop();
    }

    private async Task Loop()
    {
        // Cancellation surfaces as OperationCanceledException from Task.Delay and is swallowed;
        // any other exception is logged and ends the loop for this page.
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // A sample still in flight when Dispose is called completes and is applied once
                // more; the cancelled Delay then throws and the loop exits.
                var snap = await Task.Run(() => _s.Sampler.Sample(Entry));
                Apply(snap);
                await Task.Delay(1000, _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _s.Log.Log($"telemetry loop error: {e.Message}"); }
    }

    private void Apply(Snapshot s)
    {
        foreach (var g in Groups) g.Apply(s);

        CpuText = SensorText.Cpu(s);
        GpuText = SensorText.Gpu(s.Gpu);
        RamText = s.RamTotalBytes > 0 ? $"RAM {s.RamUsedBytes / GB:F1} / {s.RamTotalBytes / GB:F0} GB" : "RAM –";
        // With both values known, this shows "VRAM 3.2 / 8 GB"; with only the used value, "VRAM
        // 3.2 GB"; with no used value, "n/a", even when a total is known.
        VramText = s.VramUsedBytes is { } u && s.VramTotalBytes is { } t
            ? $"VRAM {u / GB:F1} / {t / GB:F0} GB"
            : s.VramUsedBytes is { } u2 ? $"VRAM {u2 / GB:F1} GB" : "VRAM n/a";

        if (s.Game is null)
        {
            GameText = "Not running";
            AffinityText = "";
        }
        else
        {
            GameText = $"pid {s.Game.Pid} · {s.Game.CpuPercent:F0} % CPU · {(s.Game.Foreground ? "in focus" : "in background")}";
            // The mask is printed in hex, so 0xFFFF means CPUs 0 to 15, and DescribeMask then
            // classifies it.
            AffinityText = s.Game.Error is not null
                ? $"affinity unreadable: {s.Game.Error}"
                : $"affinity 0x{s.Game.Affinity:X} · {DescribeMask(s.Game.Affinity)}";
        }

        var v = Verdict.From(s, _s.Topology.PreferredDieIsVCache);
        VerdictHeadline = v.Headline;
        VerdictDetail = v.Detail;
        // Pinned, OnVCache and AllVCache share the accent brush, and any kind not listed falls
        // back to the muted brush.
        VerdictBrush = v.Kind switch
        {
            VerdictKind.Pinned or VerdictKind.OnVCache or VerdictKind.AllVCache => ArtLoader.Brush("MelvitraAccent"),
            VerdictKind.Split => ArtLoader.Brush("MelvitraDanger"),
            VerdictKind.OnOtherDie => ArtLoader.Brush("MelvitraWarn"),
            _ => ArtLoader.Brush("MelvitraMuted"),
        };

        // The list is rebuilt each tick from the last 8 log lines rather than appended to.
        LogLines.Clear();
        foreach (var line in _s.Log.Tail(8)) LogLines.Add(line);
    }

    private string DescribeMask(ulong m)
    {
        // Matching is by exact equality, with VCacheMask tested before AllCpusMask, so a mask that
        // differs by a single bit is reported as a custom mask.
        if (m == _s.Topology.VCacheMask) return _s.Topology.PreferredDieIsVCache ? "V-Cache die only" : "one die only";
        if (m == _s.Topology.AllCpusMask) return "all cores";
        return "custom mask";
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // The exe sits inside the game's install folder. Point at it rather than opening the folder,
        // so it is selected.
        if (File.Exists(Entry.ExePath))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{Entry.ExePath}\"");
    }

    /// <summary>
    /// Cancelling wakes the pending Task.Delay, so the loop exits without waiting out the rest of
    /// its second.
    /// </summary>
    public void Dispose() => _cts.Cancel();

    partial void OnEnabledChanged(bool value)
    {
        // The comparison skips the write when the entry already holds this value.
        if (value != Entry.Enabled) _s.SetEnabled(Entry, value);
    }
}
