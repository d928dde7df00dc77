using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels;

/// <summary>
/// The layer card: the layer's frame (shape and border), its filters with the saved presets,
/// and for a camera its own controls and the microphone behind the picture. Every change is
/// handed to the save action at once.
/// </summary>
public sealed partial class LayerEditor : ObservableObject
{
    private static readonly HashSet<string> FrameProperties =
        [nameof(HasFrame), nameof(Shape), nameof(RadiusPct), nameof(BorderPx), nameof(BorderColor), nameof(FiltersOn)];

    private readonly FilterPresetStore _presets;
    private readonly Action<LayerFrame?, bool, List<LayerFilter>> _save;
    private Action<bool, string?>? _saveMic;

    public LayerEditor(SceneItem item, string name, FilterPresetStore presets, Action<LayerFrame?, bool, List<LayerFilter>> save)
    {
        _presets = presets;
        _save = save;
        Name = name;
        var frame = item.Frame ?? new LayerFrame();
        hasFrame = item.Frame is not null;
        shape = frame.Shape;
        radiusPct = frame.RadiusPct;
        borderPx = frame.BorderPx;
        borderColor = frame.BorderColor;
        // A list whose filters are all off reads as filters switched off for the layer.
        filtersOn = item.Filters.Count == 0 || item.Filters.Any(f => f.Applied);
        foreach (var filter in item.Filters) Filters.Add(new FilterRow(filter.Copy(), Save));
    }

    public string Name { get; }
    public ObservableCollection<FilterRow> Filters { get; } = new();
    public IReadOnlyList<FilterPreset> Presets => _presets.All;
    public IReadOnlyList<FrameShape> Shapes { get; } = Enum.GetValues<FrameShape>();

    [ObservableProperty] private bool hasFrame;
    [ObservableProperty] private FrameShape shape;
    [ObservableProperty] private double radiusPct;
    [ObservableProperty] private double borderPx;
    [ObservableProperty] private string borderColor;
    /// <summary>Off keeps the list but turns every filter of the layer off.</summary>
    [ObservableProperty] private bool filtersOn;

    [ObservableProperty] private bool isNamingPreset;
    [ObservableProperty] private string presetName = "";

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (FrameProperties.Contains(e.PropertyName ?? "")) Save();
    }

    private void Save() => _save(
        HasFrame ? new LayerFrame { Shape = Shape, RadiusPct = RadiusPct, BorderPx = BorderPx, BorderColor = BorderColor } : null,
        FiltersOn,
        Filters.Select(r => r.Filter.Copy()).ToList());

    public void AddFilter(string kind)
    {
        var filter = new LayerFilter { Kind = kind, Settings = new(FilterCatalog.Of(kind).Defaults) };
        Filters.Add(new FilterRow(filter, Save) { Expanded = true });
        Save();
    }

    [RelayCommand]
    private void RemoveFilter(FilterRow row)
    {
        if (Filters.Remove(row)) Save();
    }

    public void CopyFilters() => FilterClipboard.Filters = Filters.Select(r => r.Filter.Copy()).ToList();

    /// <summary>Adds the copied filters under this layer's own.</summary>
    public void PasteFilters()
    {
        foreach (var filter in FilterClipboard.Paste()) Filters.Add(new FilterRow(filter, Save));
        Save();
    }

    /// <summary>Replaces this layer's filters with copies of the preset's.</summary>
    public void UsePreset(FilterPreset preset)
    {
        Filters.Clear();
        foreach (var filter in preset.Filters) Filters.Add(new FilterRow(filter.Copy(), Save));
        Save();
    }

    public void DeletePreset(FilterPreset preset)
    {
        _presets.Delete(preset.Name);
        OnPropertyChanged(nameof(Presets));
    }

    /// <summary>Opens the name box for saving these filters as a preset, with a free name in it.</summary>
    [RelayCommand]
    private void StartPreset()
    {
        PresetName = _presets.FreeName();
        IsNamingPreset = true;
    }

    /// <summary>Saves these filters under the typed name, replacing a preset of that name.</summary>
    [RelayCommand]
    private void SavePreset()
    {
        var name = PresetName.Trim();
        _presets.Save(name.Length > 0 ? name : _presets.FreeName(), Filters.Select(r => r.Filter.Copy()).ToList());
        IsNamingPreset = false;
        OnPropertyChanged(nameof(Presets));
    }

    [RelayCommand]
    private void CancelPreset() => IsNamingPreset = false;

    // ── A camera's own part of the card ──

    /// <summary>True once the card shows a camera's controls and microphone.</summary>
    [ObservableProperty] private bool isCamera;
    public ObservableCollection<CameraControlRow> CameraControls { get; } = new();
    public string CameraName { get; private set; } = "";
    public IReadOnlyList<MicChoice> Mics { get; private set; } = [];
    [ObservableProperty] private bool micAttached;
    /// <summary>The chosen capture device; empty for the default microphone.</summary>
    [ObservableProperty] private string micId = "";

    /// <summary>Shows the camera's controls with their saved values ("auto" or a number).</summary>
    public void ShowCamera(IReadOnlyList<CameraControlInfo> controls, Dictionary<string, string> values, Action<CameraControlInfo, string> save)
    {
        CameraControls.Clear();
        foreach (var control in controls)
            CameraControls.Add(new CameraControlRow(control, values.GetValueOrDefault(control.Name, ""), save));
        IsCamera = true;
    }

    /// <summary>Shows the microphone part: whether one is attached, and on which device (null = default).</summary>
    public void ShowCameraMic(string name, List<MicChoice> mics, string? deviceId, bool attached, Action<bool, string?> save)
    {
        _saveMic = null;
        CameraName = name;
        Mics = [new MicChoice("", "Default microphone"), .. mics];
        OnPropertyChanged(nameof(CameraName));
        OnPropertyChanged(nameof(Mics));
        MicAttached = attached;
        MicId = deviceId ?? "";
        _saveMic = save;
        IsCamera = true;
    }

    partial void OnMicAttachedChanged(bool value) => _saveMic?.Invoke(value, MicId.Length > 0 ? MicId : null);

    partial void OnMicIdChanged(string value) => _saveMic?.Invoke(MicAttached, value.Length > 0 ? value : null);
}

/// <summary>One filter on the layer card; Expanded shows its values.</summary>
public sealed partial class FilterRow : ObservableObject
{
    private readonly Action _changed;

    public FilterRow(LayerFilter filter, Action changed)
    {
        Filter = filter;
        _changed = changed;
        applied = filter.Applied;
        Settings = filter.Settings.Select(kv => new FilterSetting(kv.Key, kv.Value, v =>
        {
            filter.Settings[kv.Key] = v;
            changed();
        })).ToList();
    }

    public LayerFilter Filter { get; }
    public string Name => FilterCatalog.Of(Filter.Kind).Name;
    public IReadOnlyList<FilterSetting> Settings { get; }
    [ObservableProperty] private bool expanded;
    [ObservableProperty] private bool applied;

    partial void OnAppliedChanged(bool value)
    {
        Filter.Applied = value;
        _changed();
    }
}

/// <summary>One value of a filter, as typed.</summary>
public sealed partial class FilterSetting : ObservableObject
{
    private readonly Action<string> _changed;

    public FilterSetting(string key, string value, Action<string> changed)
    {
        Key = key;
        this.value = value;
        _changed = changed;
    }

    public string Key { get; }
    [ObservableProperty] private string value;

    partial void OnValueChanged(string value) => _changed(value);
}

/// <summary>One of a camera's own controls: a slider, and "auto" where the camera can set it itself.</summary>
public sealed partial class CameraControlRow : ObservableObject
{
    private readonly Action<CameraControlInfo, string> _save;

    public CameraControlRow(CameraControlInfo info, string saved, Action<CameraControlInfo, string> save)
    {
        Info = info;
        auto = info.CanAuto && saved == "auto";
        this.value = int.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : info.Default;
        _save = save;
    }

    public CameraControlInfo Info { get; }
    [ObservableProperty] private double value;
    [ObservableProperty] private bool auto;

    partial void OnValueChanged(double value) => Save();
    partial void OnAutoChanged(bool value) => Save();

    private void Save() => _save(Info, Auto ? "auto" : ((int)Math.Round(Value)).ToString(CultureInfo.InvariantCulture));
}

/// <summary>A capture device the camera's microphone can be.</summary>
public sealed record MicChoice(string Id, string Name);
