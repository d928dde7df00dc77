using System.Text.RegularExpressions;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using SynoNia.Core.Studio;
using SynoNia.Services;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    static bool IsColour(string v) => Regex.IsMatch(v.Trim(), "^#[0-9A-Fa-f]{6}$");

    [RelayCommand] void SaveWeb()
    {
        // Text that does not parse falls back to the canvas size. A number is clamped to 64..max,
        // so a width of "20" becomes 64 and "5000" becomes 3840.
        int Size(string v, int fallback, int max) => int.TryParse(v, out var n) ? Math.Clamp(n, 64, max) : fallback;
        var address = WebAddress.Trim();
        // && binds tighter than ||, so the scheme test belongs to the address branch. A picked
        // file skips the address check, and only absolute http or https addresses pass.
        if (WebFile.Length == 0 && (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            StatsText = "The address has to start with https:// (for example the link StreamElements gives you), or pick a file.";
            return;
        }
        IsEditingWeb = false;
        var settings = new Dictionary<string, string>
        {
            ["width"] = Size(WebWidth, C.Canvas.Width, 3840).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["height"] = Size(WebHeight, C.Canvas.Height, 2160).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (WebFile.Length > 0) settings["file"] = WebFile;
        else settings["url"] = address;
        if (WebCss.Trim().Length > 0) settings["css"] = WebCss;
        var name = WebFile.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(WebFile)
            : Uri.TryCreate(address, UriKind.Absolute, out var link) ? link.Host : "Web page";
        if (_editWebId is null)
        {
            AddSource(SourceKind.WebPage, name, settings, FullOnTop, false);
            return;
        }
        // The id is copied before the update runs, so the callback uses the source this card was
        // opened for.
        var id = _editWebId;
        Host.Update(c =>
        {
            var src = c.Source(id);
            if (src is null) return;
            src.Settings = settings;
            if (!src.NamedByUser) src.Name = name;
        });
        Rebuild();
    }
    [RelayCommand] void CancelWeb() { IsEditingWeb = false; }
    [RelayCommand] void ReloadWeb()
    {
        var id = _editWebId;
        if (id is null) return;
        // Ticks change on every press, so the setting always differs from the last one, even when
        // the page address stays the same.
        Host.Update(c => { var src = c.Source(id); if (src is not null) src.Settings["reload"] = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); });
    }

    // The alerts card: edits the source's settings.

    void OpenAlertsCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        AlertsEditor = new AlertsEditor(AlertSettings.From(src),
            _s.TwitchEvents?.State ?? "",
            settings => Host.Update(c => { var src = c.Source(sourceId); if (src is not null) settings.WriteTo(src); }),
            e => Host.SendOverlayEvent(e),
            CopyMedia);
    }

    void OpenChatCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        ChatEditor = new ChatEditor(ChatSettings.From(src),
            _s.TwitchEvents?.State ?? "",
            settings => Host.Update(c => { var src = c.Source(sourceId); if (src is not null) settings.WriteTo(src); }),
            e => Host.SendOverlayEvent(e));
    }
    [RelayCommand] void CloseAlertsCard() => AlertsEditor = null;
    [RelayCommand] void CloseChatCard() => ChatEditor = null;

    /// <summary>Copies a picked image or gif next to the studio data so the overlay keeps
    /// it wherever the original lived. Null when it will not fit.</summary>
    string CopyMedia(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The limit is 50 MB, which is 52,428,800 bytes.
            if (info.Length > 50L * 1024 * 1024) { StatsText = "That file is over 50 MB: pick a smaller one."; return null; }
            Directory.CreateDirectory(StudioHost.MediaFolder);
            // Only letters, digits, '-' and '_' are kept, up to 40 characters. An empty result
            // becomes "media".
            var slug = new string(System.IO.Path.GetFileNameWithoutExtension(path).Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').Take(40).ToArray());
            // Six characters of a new id go in front, so two picks with the same file name do not
            // overwrite each other.
            var name = StudioIds.New()[..6] + "-" + (slug.Length > 0 ? slug : "media") + System.IO.Path.GetExtension(path).ToLowerInvariant();
            var dest = System.IO.Path.Combine(StudioHost.MediaFolder, name);
            // The copy overwrites a file with the same name.
            File.Copy(path, dest, true);
            return name;
        }
        catch (Exception ex) { StatsText = "That file could not be copied: " + ex.Message; return null; }
    }

    // The camera card: pick a camera and the rate, no index numbers anywhere.

    async Task OpenWebcamCard(string sourceId)
    {
        var src = C.Source(sourceId); if (src is null) return;
        _editSourceId = sourceId;
        WebcamNote = "Looking for cameras…";
        WebcamCameras.Clear(); WebcamResolutions.Clear(); WebcamRates.Clear(); WebcamFormats.Clear();
        // The stored values are assigned with _filling set. It is cleared again before the camera
        // scan awaits.
        _filling = true;
        WebcamCamera = src.Get("camera", "");
        WebcamResolution = ResKey(src.GetInt("width", 0), src.GetInt("height", 0));
        WebcamFps = src.GetInt("fps", 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        WebcamFormat = src.Get("format", "");
        _filling = false;
        // The card shows before the scan, which can take up to 8 seconds.
        IsEditingWebcam = true;
        _cameras = await Host.ListCamerasAsync(TimeSpan.FromSeconds(8));
        foreach (var c in _cameras) WebcamCameras.Add(new PickChoice(c.Id, c.Name));
        // A saved camera that is not connected stays as the first choice, so the saved pick is not
        // lost.
        if (WebcamCameras.All(x => x.Key != WebcamCamera)) WebcamCameras.Insert(0, new PickChoice(WebcamCamera, src.Get("name", "the camera") + " (not connected)"));
        WebcamNote = _cameras.Count == 0 ? "No camera is connected right now." : "";
        FillResolutions();
    }

    /// <summary>The camera behind the editor's current pick, from the list in hand.</summary>
    CameraInfo EditedCamera => _cameras.FirstOrDefault(x => x.Id == WebcamCamera);

    // Resolutions travel as "WxH" keys; the picker shows them as words, so a key and a
    // label are not the same string.
    static string ResKey(int w, int h) => $"{w}x{h}";
    static (int W, int H) ParseRes(string key)
    {
        var p = key.Split('x');
        // "1920x1080" gives (1920, 1080). Any other shape gives (0, 0).
        return p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h) ? (w, h) : (0, 0);
    }

    static int ParseInt(string s) => int.TryParse(s, out var n) ? n : 0;

    /// <summary>The resolutions this camera can do, worded for the streamer. A camera that
    /// cannot report its formats keeps the one it was saved with.</summary>
    void FillResolutions()
    {
        _filling = true;
        WebcamResolutions.Clear();
        // When the camera is unknown or reports no modes, the list stays empty and the saved
        // resolution is kept.
        if (EditedCamera is { Modes: { Count: > 0 } modes } cam)
        {
            foreach (var (w, h) in CameraModes.Resolutions(modes))
                WebcamResolutions.Add(new PickChoice(ResKey(w, h), CameraModes.ResolutionLabel(w, h)));
            var (sw, sh) = ParseRes(WebcamResolution);
            // A saved resolution the camera still offers keeps the mode closest to the saved rate
            // and format. Otherwise the camera's best mode replaces it.
            var mode = WebcamResolutions.Any(x => x.Key == WebcamResolution)
                ? CameraModes.Pick(modes, sw, sh, ParseInt(WebcamFps), WebcamFormat)
                : CameraModes.Best(modes);
            WebcamResolution = ResKey(mode.Width, mode.Height);
        }
        _filling = false;
        // The order is fixed: resolutions, then rates, then formats. Each list is built from the
        // pick the step before it settled on.
        FillRates();
    }

    void FillRates()
    {
        _filling = true;
        WebcamRates.Clear();
        var (w, h) = ParseRes(WebcamResolution);
        if (EditedCamera is { } cam)
        {
            var rates = CameraModes.Rates(cam.Modes, w, h);
            foreach (var r in rates) WebcamRates.Add(new PickChoice(r.ToString(System.Globalization.CultureInfo.InvariantCulture), r + " fps"));
            // A chosen rate this mode doesn't offer snaps to the highest one up to 60,
            // so Save never carries a pair the camera can't open.
            if (rates.Count > 0 && !rates.Contains(ParseInt(WebcamFps)))
                WebcamFps = (rates.Where(f => f <= 60).DefaultIfEmpty(rates[^1]).Max()).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _filling = false;
        FillFormats();
    }

    /// <summary>Formats this camera proved give no picture, as a set.</summary>
    HashSet<string> AvoidedFormats()
    {
        var src = C.Source(_editSourceId);
        // Bad formats belong to the device they were seen on. After a switch to another camera,
        // nothing is avoided.
        return src is not null && src.Get("camera", "") == WebcamCamera
            ? CameraModes.ParseFormats(src.Get("badFormats", ""))
            : [];
    }

    /// <summary>The formats this camera can do at the current mode, worded for the
    /// streamer, without the ones that gave no picture.</summary>
    void FillFormats()
    {
        _filling = true;
        WebcamFormats.Clear();
        var (w, h) = ParseRes(WebcamResolution);
        var avoid = AvoidedFormats();
        WebcamAvoidNote = avoid.Count == 0 ? ""
            : "Not offered: " + string.Join(", ", avoid)
              + ". It gave no picture on this camera (MELVITRA HQ tried it and switched to a format that works).";
        if (EditedCamera is { } cam)
        {
            // Formats are compared upper-cased against the avoided set.
            var formats = CameraModes.Formats(cam.Modes, w, h, ParseInt(WebcamFps)).Where(f => !avoid.Contains(f.ToUpperInvariant())).ToList();
            // Auto is only one more choice when there is something to choose against.
            if (formats.Count > 1) WebcamFormats.Add(new PickChoice("", CameraModes.FormatLabel("")));
            foreach (var f in formats) WebcamFormats.Add(new PickChoice(f, CameraModes.FormatLabel(f)));
            // A pick that is no longer offered falls back to the first entry, which is Auto when
            // there are two or more formats. It becomes empty when there are none.
            if (WebcamFormats.All(x => x.Key != WebcamFormat)) WebcamFormat = WebcamFormats.FirstOrDefault()?.Key ?? "";
        }
        _filling = false;
    }

    [RelayCommand] void OfferFormatsAgain()
    {
        var id = _editSourceId;
        Host.Update(c => c.Source(id)?.Settings.Remove("badFormats"));
        FillFormats();
    }

    /// <summary>Saves the editor: sets what the streamer asked for plus what the camera
    /// itself reports, so the saved file carries the full picture.</summary>
    [RelayCommand] void SaveWebcam()
    {
        IsEditingWebcam = false;
        // The card closes even when there is no camera with modes to save, and then nothing is
        // written.
        if (EditedCamera is not { Modes: { Count: > 0 } } cam) return;
        var (w, h) = ParseRes(WebcamResolution);
        var mode = CameraModes.Pick(cam.Modes, w, h, ParseInt(WebcamFps), WebcamFormat);
        // When Auto is chosen the format is saved empty, so only an explicit pick stores the
        // mode's format.
        var settings = WebcamSettings(cam, mode, WebcamFormat.Length > 0 ? mode.Format : "");
        var id = _editSourceId;
        // Under the host's lock: for the same camera, the bad formats and control values
        // already stored on the source are kept.
        Host.Update(c =>
        {
            var src = c.Source(id);
            if (src is null) return;
            // Bad formats and control values describe one device, so they carry over only when the
            // camera did not change.
            if (src.Get("camera", "") == cam.Id)
                foreach (var kv in src.Settings.Where(kv => kv.Key == "badFormats" || kv.Key.StartsWith("ctl.")).ToList())
                    settings[kv.Key] = kv.Value;
            src.Settings = settings;
            if (!src.NamedByUser) src.Name = cam.Name;
        });
        Rebuild();
    }
    [RelayCommand] void CancelWebcam() { IsEditingWebcam = false; }

    /// <summary>Shows the editor card for a camera, without the camera scan that a full
    /// OpenWebcamCard round does (the card fills its pickers from <paramref name="cam"/>).</summary>
    internal void PretendWebcamCard(CameraInfo cam)
    {
        _cameras = [cam];
        // No source id is set, so later lookups by _editSourceId find no source.
        _editSourceId = "";
        WebcamCameras.Clear(); WebcamCameras.Add(new PickChoice(cam.Id, cam.Name));
        _filling = true;
        WebcamCamera = cam.Id;
        WebcamResolution = ""; WebcamFps = ""; WebcamFormat = "";
        _filling = false;
        WebcamNote = "";
        IsEditingWebcam = true;
        FillResolutions();
    }

    /// <summary>The scene editor, opened by Filters… on a layer.</summary>
    [RelayCommand] void OpenLayerCard(LayerRow row)
    {
        var item = row is null ? null : C.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId);
        if (item is null) return;
        _cardItemId = item.Id;
        LayerEditor = new LayerEditor(item, row.Name, Presets, (frame, filterable, filters) =>
        {
            var id = item.Id;
            Host.Update(c =>
            {
                // The source may have been removed while the card was open.
                var i = c.ProgramScene?.Items.FirstOrDefault(i => i.Id == id);
                if (i is null) return;
                i.Frame = frame;
                // A layer that cannot take filters keeps its list, with each filter turned off.
                if (filterable) i.Filters = filters;
                else foreach (var f in i.Filters) f.Applied = false;
            });
        });
        // A camera card's filter card grows sliders for the camera's own controls.
        var src = C.Source(item.SourceId);
        if (src?.Kind == SourceKind.Camera) ShowCameraControls(src.Id);
    }

    /// <summary>Puts a camera's live controls and current values on its card, together
    /// with the microphone behind the picture.</summary>
    void ShowCameraControls(string sourceId)
    {
        if (LayerEditor is null || C.Source(sourceId) is null) return;
        var settings = C.Source(sourceId)!.Settings
            .Where(kv => kv.Key.StartsWith("ctl."))
            .ToDictionary(kv => kv.Key[4..], kv => kv.Value);
        LayerEditor.ShowCamera(Host.CameraControlsOf(sourceId), settings,
            (control, draft) => SaveCameraControl(sourceId, control, draft));
        // The microphone behind the picture second.
        var micId = StudioJson.CameraMicId(sourceId);
        LayerEditor.ShowCameraMic(C.Source(sourceId)!.Name, CaptureDevices(), C.Audio.FirstOrDefault(a => a.Id == micId)?.DeviceId,
            C.Audio.Any(a => a.Id == micId),
            (attached, device) => SaveCameraMic(sourceId, micId, attached, device));
        // This source is recorded so that later control changes refresh only this card.
        _cameraCardSource = sourceId;
    }

    static List<MicChoice> CaptureDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => new MicChoice(d.ID, d.FriendlyName)).ToList();
        }
        catch (Exception) { return []; }
    }

    void OnCameraControls(string sourceId)
    {
        // The event is handled on the UI thread. The check runs after dispatch, because the card
        // may have closed or moved to another source by then.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (LayerEditor is not null && sourceId == _cameraCardSource) ShowCameraControls(sourceId);
        });
    }

    [RelayCommand] void CloseLayerCard() => LayerEditor = null;

    /// <summary>The saved effect recipes, read live (a preset saved on one card is on
    /// every card); changes go through the host.</summary>
    FilterPresetStore Presets => new(() => C.FilterPresets, (name, filters) => Host.Update(c =>
    {
        // Remove then add replaces a preset by name. Null filters only delete it.
        c.FilterPresets.RemoveAll(p => p.Name == name);
        if (filters is not null) c.FilterPresets.Add(new FilterPreset { Name = name, Filters = filters });
    }));

    /// <summary>Copies a layer's filter list to the shared clipboard, as copies so the two
    /// lists never share a filter.</summary>
    public void CopyFilters(LayerRow row)
    {
        if (row is null) return;
        var item = C.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId);
        if (item is not null) FilterClipboard.Filters = item.Filters.Select(f => f.Copy()).ToList();
    }

    /// <summary>Sets a layer's filter list to the clipboard, under the host's lock.</summary>
    public void PasteFilters(LayerRow row)
    {
        if (row is null || !FilterClipboard.HasFilters) return;
        // The clipboard is pasted once, outside the update, and the result is assigned.
        var add = FilterClipboard.Paste();
        Host.Update(c => c.ProgramScene?.Items.FirstOrDefault(i => i.Id == row.ItemId)?.Filters = add);
        // The open card is rebuilt so it shows the pasted list.
        if (LayerEditor is not null && _cardItemId == row.ItemId) OpenLayerCard(row);
    }

    public void AudioChanged(AudioRow row)
    {
        // No writes happen while _loading is set.
        if (_loading) return;
        Host.Update(c =>
        {
            var channel = c.Audio.FirstOrDefault(a => a.Id == row.Id); if (channel is null) return;
            // The volume is stored in whole dB, so -6.4 becomes -6.
            channel.VolumeDb = Math.Round(row.VolumeDb);
            channel.Muted = row.Muted;
            channel.GameOnly = row.GameOnly;
        });
    }

    [RelayCommand] void ToggleMute(AudioRow row)
    {
        if (row is null) return;
        row.Muted = !row.Muted;
        AudioChanged(row);
    }

    /// <summary>True while the audio effects card of an audio row is open.</summary>
    public bool IsEditingEffects => Effects is not null;

    [RelayCommand] void OpenEffects(AudioRow row)
    {
        if (row is null) return;
        var channel = C.Audio.FirstOrDefault(a => a.Id == row.Id);
        if (channel is null) return;
        // A channel with no effects yet starts from the defaults for its kind.
        Effects = new EffectsEditor(row, channel.Effects ?? AudioEffects.Default(channel.Kind),
            Host.Preview?.Denoise ?? true,
            a => Host.Update(c =>
            {
                // The channel may have been removed behind the card.
                var live = c.Audio.FirstOrDefault(x => x.Id == row.Id);
                if (live is not null) live.Effects = a;
            }));
    }

    [RelayCommand] void CloseEffects() => Effects = null;


    /// <summary>
    /// Each host event is unhooked, so the host no longer calls into this view model.
    /// </summary>
    public void Dispose()
    {
        Host.SourceState -= OnSourceState;
        Host.CameraControlsChanged -= OnCameraControls;
        Host.Meters -= OnMeters;
        Host.Stats -= OnStats;
        Host.RunningChanged -= OnRunningChanged;
        Host.Error -= OnError;
        Host.SceneSwitched -= OnSceneSwitched;
        Live.Dispose();
    }
}
