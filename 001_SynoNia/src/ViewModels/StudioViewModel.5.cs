using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SynoNia.ViewModels;

public partial class StudioViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The [ObservableProperty] fields generate public properties that raise PropertyChanged; set
    /// the generated properties, not the fields, or bindings will not update.
    /// </summary>
    [ObservableProperty] private string selectedItemId;
    [ObservableProperty] private bool isPipSwapped;
    [ObservableProperty] private bool isFade;
    [ObservableProperty] private string engineText;
    [ObservableProperty] private bool engineStopped;
    [ObservableProperty] private string statsText;
    [ObservableProperty] private bool isPipHidden;
    /// <summary>
    /// Stored as double so it binds directly to WPF Width and Height.
    /// </summary>
    [ObservableProperty] private double pipWidth;
    [ObservableProperty] private double pipHeight;
    [ObservableProperty] private string pickTitle;
    [ObservableProperty] private bool isPicking;

    [ObservableProperty] private bool isEditingText;
    [ObservableProperty] private string editText;
    [ObservableProperty] private string editSize;
    [ObservableProperty] private string editColor;
    [ObservableProperty] private string editBox;

    [ObservableProperty] private bool isEditingVideo;
    [ObservableProperty] private string videoFile;
    [ObservableProperty] private bool videoLoop;
    [ObservableProperty] private bool videoRestart;
    [ObservableProperty] private string videoEnd;

    [ObservableProperty] private bool isEditingWebcam;
    [ObservableProperty] private string webcamCamera;
    [ObservableProperty] private string webcamResolution;
    [ObservableProperty] private string webcamFps;
    [ObservableProperty] private string webcamFormat;
    [ObservableProperty] private string webcamNote;

    [ObservableProperty] private bool isEditingWeb;
    [ObservableProperty] private string webAddress;
    [ObservableProperty] private string webFile;
    [ObservableProperty] private string webWidth;
    [ObservableProperty] private string webHeight;
    [ObservableProperty] private string webCss;

    /// <summary>
    /// Null when that editor is not open; the view can bind visibility to these being non-null.
    /// </summary>
    [ObservableProperty] private AlertsEditor? alertsEditor;
    [ObservableProperty] private ChatEditor? chatEditor;
    [ObservableProperty] private LayerEditor? layerEditor;

    /// <summary>
    /// Raises CanExecuteChanged on ConfirmPickCommand whenever the chosen pick changes, so the
    /// confirm button re-checks whether it may run; without it the button keeps its old enabled
    /// state after a selection or clearing to null.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmPickCommand))]
    private PickChoice? selectedPick;
}
