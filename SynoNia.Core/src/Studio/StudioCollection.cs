using System.Text.Json.Serialization;

namespace SynoNia.Core.Studio;

/// <summary>
/// The whole studio document: the canvas, the scenes with their layers, the sources the layers
/// show, the audio mix and the saved filter looks. Saved as doc "studio" and sent to the engine
/// whole on every change.
/// </summary>
public sealed class StudioCollection
{
    public int Version { get; set; } = 1;
    public StudioCanvas Canvas { get; set; } = new();
    public SceneTransition Transition { get; set; } = new();
    public List<Scene> Scenes { get; set; } = [];
    public List<StudioSource> Sources { get; set; } = [];
    /// <summary>The scene on air. Empty when there is no scene.</summary>
    public string ProgramSceneId { get; set; } = "";
    public List<AudioChannel> Audio { get; set; } = [];
    public List<FilterPreset> FilterPresets { get; set; } = [];

    /// <summary>The scene on air, or null when the id names no scene.</summary>
    [JsonIgnore]
    public Scene? ProgramScene => Scenes.FirstOrDefault(s => s.Id == ProgramSceneId);

    /// <summary>The source with this id, or null.</summary>
    public StudioSource? Source(string id) => Sources.FirstOrDefault(s => s.Id == id);
}

/// <summary>The size and draw rate of the picture the studio composes.</summary>
public sealed class StudioCanvas
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 60;
}

public enum TransitionKind { Cut, Fade }

/// <summary>How the picture changes when another scene goes on air.</summary>
public sealed class SceneTransition
{
    public TransitionKind Kind { get; set; } = TransitionKind.Fade;
    /// <summary>Length of a fade in milliseconds, 0 to 5000.</summary>
    public int Ms { get; set; } = 300;
}

/// <summary>
/// One scene. Items are the layers in stacking order: index 0 is drawn first, at the bottom.
/// </summary>
public sealed class Scene
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SceneItem> Items { get; set; } = [];
    public List<LayerFolder> Folders { get; set; } = [];
}

/// <summary>A folder in a scene's layer list. Its members are the items whose FolderId is its id.</summary>
public sealed class LayerFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Members hidden in the layer list.</summary>
    public bool Collapsed { get; set; }
}

/// <summary>
/// One layer: a source placed on the canvas. Position and size are canvas pixels.
/// </summary>
public sealed class SceneItem
{
    public string Id { get; set; } = "";
    public string SourceId { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>Source pixels cut from each edge before the source is scaled into the layer.</summary>
    public LayerCrop Crop { get; set; }
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    /// <summary>Flipped left to right, as a webcam is shown by default.</summary>
    public bool Mirror { get; set; }
    /// <summary>The shape the layer is cut to and its border. Null draws the plain rectangle.</summary>
    public LayerFrame? Frame { get; set; }
    /// <summary>
    /// The chroma key of older documents. Normalize folds it into the filter list
    /// (FilterCatalog.TakeOldLook) and clears it.
    /// </summary>
    public ChromaKey? Key { get; set; }
    /// <summary>The layer's filters, applied in list order.</summary>
    public List<LayerFilter> Filters { get; set; } = [];
    /// <summary>The folder the layer is in; empty at the top level.</summary>
    public string FolderId { get; set; } = "";
}

/// <summary>Source pixels cut from each edge. The default cuts nothing.</summary>
public struct LayerCrop
{
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
}

public enum FrameShape { Square, RoundSquare, Circle }

/// <summary>The shape a layer is cut to, with an optional border.</summary>
public sealed class LayerFrame
{
    public FrameShape Shape { get; set; } = FrameShape.RoundSquare;
    /// <summary>Corner radius as a percentage of the shorter side, 0 to 50.</summary>
    public double RadiusPct { get; set; } = 12;
    /// <summary>Border width in canvas pixels, 0 to 40. Zero draws no border.</summary>
    public double BorderPx { get; set; }
    /// <summary>The border colour as #RRGGBB.</summary>
    public string BorderColor { get; set; } = "#FFFFFF";
}

/// <summary>
/// A chroma key: pixels near Color turn transparent. Similarity, Smoothness and Spill run from
/// 0.001 to 1.
/// </summary>
public sealed class ChromaKey
{
    public string Color { get; set; } = "#00FF00";
    public double Similarity { get; set; } = .4;
    public double Smoothness { get; set; } = .08;
    public double Spill { get; set; } = .1;
}
