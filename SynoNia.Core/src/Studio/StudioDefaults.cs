namespace SynoNia.Core.Studio;

/// <summary>What the studio starts with on first run.</summary>
public static class StudioDefaults
{
    /// <summary>
    /// The first-run collection: one scene, "Single", whose only layer is the running game over the
    /// whole canvas, and the default audio channels.
    /// </summary>
    public static StudioCollection Create(int width, int height, int fps)
    {
        var game = new StudioSource { Id = "game", Kind = SourceKind.Game, Name = "Game (auto)" };
        var scene = new Scene
        {
            Id = "single",
            Name = "Single",
            Items = [new SceneItem { Id = "game-layer", SourceId = game.Id, Width = width, Height = height }],
        };
        return new StudioCollection
        {
            Canvas = new StudioCanvas { Width = width, Height = height, Fps = fps },
            Scenes = [scene],
            Sources = [game],
            ProgramSceneId = scene.Id,
            Audio = DefaultAudio(),
        };
    }

    /// <summary>The channels every mix has, bound to no source: the game and PC sound, the microphone and Talkie.</summary>
    public static List<AudioChannel> DefaultAudio() =>
    [
        new AudioChannel { Id = "game", Kind = AudioKind.GamePc, Effects = AudioEffects.Default(AudioKind.GamePc) },
        new AudioChannel { Id = "mic", Kind = AudioKind.Mic, Effects = AudioEffects.Default(AudioKind.Mic) },
        new AudioChannel { Id = "talkie", Kind = AudioKind.Talkie, Effects = AudioEffects.Default(AudioKind.Talkie) },
    ];
}
