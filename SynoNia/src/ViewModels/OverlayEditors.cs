using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;

namespace SynoNia.ViewModels;

/// <summary>
/// The alerts card: which channel events the overlay shows, how long, and its picture and sound.
/// Every change is saved at once; the test buttons send a made-up event to the overlay.
/// </summary>
public sealed partial class AlertsEditor : ObservableObject
{
    private readonly Action<AlertSettings> _save;
    private readonly Action<TwitchEvent> _test;
    private readonly Func<string, string?> _copyMedia;

    public AlertsEditor(AlertSettings settings, string state, Action<AlertSettings> save, Action<TwitchEvent> test, Func<string, string?> copyMedia)
    {
        (follows, subs, gifts, cheers, raids) = (settings.Follows, settings.Subs, settings.Gifts, settings.Cheers, settings.Raids);
        (seconds, image, sound, volume) = (settings.Seconds, settings.Image, settings.Sound, settings.Volume);
        State = state;
        _save = save;
        _test = test;
        _copyMedia = copyMedia;
    }

    /// <summary>How the app's link to the channel's events stands, in words.</summary>
    public string State { get; }

    [ObservableProperty] private bool follows;
    [ObservableProperty] private bool subs;
    [ObservableProperty] private bool gifts;
    [ObservableProperty] private bool cheers;
    [ObservableProperty] private bool raids;
    [ObservableProperty] private int seconds;
    [ObservableProperty] private string image;
    [ObservableProperty] private string sound;
    [ObservableProperty] private int volume;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        _save(new AlertSettings(Follows, Subs, Gifts, Cheers, Raids, Seconds, Image, Sound, Volume));
    }

    [RelayCommand]
    private void PickImage()
    {
        if (PickMedia("A picture or gif", "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.webp") is { } name) Image = name;
    }

    [RelayCommand]
    private void PickSound()
    {
        if (PickMedia("A sound", "Sounds|*.mp3;*.wav;*.ogg") is { } name) Sound = name;
    }

    [RelayCommand]
    private void ClearImage() => Image = "";

    [RelayCommand]
    private void ClearSound() => Sound = "";

    /// <summary>The picked file, copied into the studio's media folder; null when none was picked or copied.</summary>
    private string? PickMedia(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog() == true ? _copyMedia(dialog.FileName) : null;
    }

    /// <summary>Shows one made-up alert of this kind: follow, sub, gift, cheer or raid.</summary>
    [RelayCommand]
    private void Test(string kind) => _test(kind switch
    {
        "sub" => new SubEvent("Test viewer", "1000", false),
        "gift" => new GiftEvent("Test viewer", 5, "1000"),
        "cheer" => new CheerEvent("Test viewer", 100, "A test cheer"),
        "raid" => new RaidEvent("Test viewer", 25),
        _ => new FollowEvent("Test viewer"),
    });
}

/// <summary>The chat card: text size, how many messages stay, when they fade, and badges. Saved at once.</summary>
public sealed partial class ChatEditor : ObservableObject
{
    private readonly Action<ChatSettings> _save;
    private readonly Action<TwitchEvent> _test;

    public ChatEditor(ChatSettings settings, string state, Action<ChatSettings> save, Action<TwitchEvent> test)
    {
        (fontSize, maxMessages, fadeSeconds, badges) = (settings.FontSize, settings.MaxMessages, settings.FadeSeconds, settings.Badges);
        State = state;
        _save = save;
        _test = test;
    }

    /// <summary>How the app's link to the channel's chat stands, in words.</summary>
    public string State { get; }

    [ObservableProperty] private int fontSize;
    [ObservableProperty] private int maxMessages;
    /// <summary>Seconds before a message fades; 0 keeps it.</summary>
    [ObservableProperty] private int fadeSeconds;
    [ObservableProperty] private bool badges;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        _save(new ChatSettings(FontSize, MaxMessages, FadeSeconds, Badges));
    }

    /// <summary>Puts a made-up message in the overlay.</summary>
    [RelayCommand]
    private void Test() => _test(new ChatEvent(Guid.NewGuid().ToString("N"), "Test viewer", "#8B5CF6",
        ["subscriber/0"], [new ChatPart("This is how the chat looks on stream.", null)]));
}

/// <summary>
/// The effects card of a mixer channel: each stage on or off and the gate's threshold. Noise
/// removal can only be switched on where the engine has it. Saved at once.
/// </summary>
public sealed partial class EffectsEditor : ObservableObject
{
    private readonly Action<AudioEffects> _save;

    public EffectsEditor(AudioRow row, AudioEffects effects, bool denoise, Action<AudioEffects> save)
    {
        Row = row;
        CanDenoise = denoise;
        (this.denoise, gate, eq, compressor, limiter, gateDb) = (effects.Denoise, effects.Gate, effects.Eq, effects.Compressor, effects.Limiter, effects.GateDb);
        _save = save;
    }

    /// <summary>The channel's row, for its name and live meters.</summary>
    public AudioRow Row { get; }
    public bool CanDenoise { get; }

    [ObservableProperty] private bool denoise;
    [ObservableProperty] private bool gate;
    [ObservableProperty] private bool eq;
    [ObservableProperty] private bool compressor;
    [ObservableProperty] private bool limiter;
    [ObservableProperty] private double gateDb;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        _save(new AudioEffects { Denoise = Denoise, Gate = Gate, Eq = Eq, Compressor = Compressor, Limiter = Limiter, GateDb = GateDb });
    }
}
