using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using SynoNia.Core.Studio;
using SynoNia.Core.Streaming;
using SynoNia.Win32;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    private void SyncAudioRow(AudioRow row, string id)
    {
        // First throws when no channel has this id, so callers must pass an id that is already in
        // C.Audio.
        AudioChannel channel = C.Audio.First(x => x.Id == id);
        row.VolumeDb = channel.VolumeDb;
        row.Muted = channel.Muted;
        row.GameOnly = channel.GameOnly;
        // A channel with no source, or whose source id no longer resolves, shows an empty name
        // rather than null.
        row.SourceName = (channel.SourceId is string sourceId ? C.Source(sourceId)?.Name : null) ?? "";
        AudioEffects? effects = channel.Effects;
        // The effects badge is lit only when at least one effect is switched on; an effects object
        // with every flag off counts as none.
        row.HasEffects = effects is not null && (effects.Denoise || effects.Gate || effects.Eq || effects.Compressor || effects.Limiter);
    }

    private async Task AddAsync(AddChoice? choice)
    {
        // A null choice or one not yet Ready is ignored, so pressing + on it does nothing.
        if (choice is null || !choice.Ready)
        {
            return;
        }

        switch (choice.Key)
        {
            case "folder":
                NewFolder();
                break;

            case "alerts":
                // Alert and chat cards are web sources marked by the builtIn key; the new source
                // is handed straight to its card editor.
                OpenAlertsCard(AddSource(SourceKind.Web, "MELVITRA alerts", WebSize(new Dictionary<string, string>
                {
                    ["builtIn"] = "alerts"
                }), FullOnTop, false));
                break;

            case "chat":
                OpenChatCard(AddSource(SourceKind.Web, "Chat", WebSize(new Dictionary<string, string>
                {
                    ["builtIn"] = "chat"
                }), FullOnTop, false));
                break;

            case "webcam":
            {
                // The picker opens before the camera scan so the list shows while the up to eight
                // second wait runs.
                _pickKind = "webcam";
                PickTitle = "Which camera?";
                Picks.Clear();
                SelectedPick = null;
                IsPicking = true;
                _cameras = await Host.ListCamerasAsync(TimeSpan.FromSeconds(8));
                // Cameras that report no modes are skipped, since Best needs at least one mode to
                // pick from.
                foreach (CameraInfo camera in _cameras.Where(x => x.Modes.Count > 0))
                {
                    CameraMode mode = CameraModes.Best(camera.Modes);
                    Picks.Add(new PickChoice(camera.Id, $"{camera.Name}  ·  {mode.Width}×{mode.Height} {mode.Fps} fps"));
                }

                // An empty list keeps the picker open and turns its title into the hint to connect
                // a camera.
                if (Picks.Count == 0)
                {
                    PickTitle = "No camera found. Connect one (an action camera in its webcam mode) and press + again.";
                }
                break;
            }

            case "window":
            {
                _pickKind = "window";
                PickTitle = "Which window?";
                Picks.Clear();
                SelectedPick = null;
                IEnumerable<WindowedProcess> windows = ProcessLister.ListWindowed()
                    .Where(w => w.Pid != Environment.ProcessId)
                    .OrderBy(w => w.Title);
                foreach (WindowedProcess window in windows)
                {
                    // The pick key is the process name, so two windows of one process give two
                    // entries with the same key.
                    Picks.Add(new PickChoice(window.ProcessName, window.Title + "  ·  " + window.ProcessName));
                }

                IsPicking = true;
                break;
            }

            case "display":
            {
                _pickKind = "display";
                PickTitle = "Which monitor?";
                Picks.Clear();
                SelectedPick = null;
                foreach (CaptureSource screen in _s.Stream.Screens())
                {
                    // The output index is written with the invariant culture so it parses back the
                    // same on every locale.
                    Picks.Add(new PickChoice(screen.OutputIndex.ToString(CultureInfo.InvariantCulture), screen.Label));
                }

                IsPicking = true;
                break;
            }

            case "game":
                // Game capture starts with no settings.
                AddSource(SourceKind.StationCamera, "Game (auto)", new Dictionary<string, string>(), false, null);
                break;

            case "text":
                AddSource(SourceKind.Text, "Text", new Dictionary<string, string>
                {
                    ["text"] = "Your text",
                    ["size"] = "72",
                    ["color"] = "#F1F5F9"
                }, true, null);
                break;

            case "video":
            {
                OpenFileDialog videoDialog = new OpenFileDialog
                {
                    Title = "Pick a video",
                    Filter = "Videos|*.mp4;*.mov;*.mkv;*.webm;*.m4v"
                };
                // ShowDialog returns a nullable bool; only an explicit true means a file was
                // chosen.
                if (videoDialog.ShowDialog() == true)
                {
                    AddVideo(videoDialog.FileName);
                }
                break;
            }

            case "image":
            {
                OpenFileDialog imageDialog = new OpenFileDialog
                {
                    Title = "Pick a picture",
                    Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif"
                };
                if (imageDialog.ShowDialog() == true)
                {
                    // The picture source is named after the file, e.g. C:\art\logo.png becomes
                    // logo.
                    AddSource(SourceKind.Image, Path.GetFileNameWithoutExtension(imageDialog.FileName), new Dictionary<string, string>
                    {
                        ["path"] = imageDialog.FileName
                    }, false, null);
                }
                break;
            }

            case "web":
                OpenWebCard(null);
                break;
        }
    }
}

public static class SceneRowExtensions
{
    public static void SetRenaming(this SceneRow row)
    {
        row.IsRenaming = true;
    }
}
