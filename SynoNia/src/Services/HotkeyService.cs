using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SynoNia.Core.Discord;
using SynoNia.Core.Talkie;

namespace SynoNia.Services;

/// <summary>
/// Global hotkeys: Talkie's mute and deafen toggles, unless Talkie is hidden, and Discord's
/// push-to-talk and shortcut actions, unless Discord is hidden.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    // Generic command-id prefix; the suffix is a DiscordActions id.
    public const string DiscordAction = "discord:";

    // Passed to Talkie as command ids.
    public const string ToggleMute = "toggle-mute";
    public const string ToggleDeafen = "toggle-deafen";

    // Held rather than fired: the key stays down until the shortcut is released.
    public const string PushToTalk = "push-to-talk";

    /// <summary>
    /// Windows posts WM_HOTKEY with the registration id in wParam; Hook maps that id back to a
    /// command.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// MOD_NOREPEAT is ORed into every registration, so a held combination fires once rather than
    /// on each autorepeat.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private readonly HwndSource _window;
    private readonly AppServices _s;
    private readonly Dictionary<int, string> _commands = new();
    private Hotkey? _pushToTalk;
    private DispatcherTimer? _release;
    /// <summary>
    /// HWND_MESSAGE as the parent makes the window message-only: never shown, never enumerated,
    /// still able to receive posted messages.
    /// </summary>
    private static readonly IntPtr MessageOnly = new(-3);

    public HotkeyService(AppServices s)
    {
        _s = s;
        // A message-only 0x0 window that exists only to receive WM_HOTKEY.
        _window = new HwndSource(new HwndSourceParameters("MelvitraX3dHotkeys")
        {
            ParentWindow = MessageOnly,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        });
        _window.AddHook(Hook);
        Apply();
    }

    /// <summary>Re-read bindings after a settings change. Returns combinations another program owns.</summary>
    public IReadOnlyList<string> Apply()
    {
        // Ids are copied out first because the dictionary is cleared and refilled below; every old
        // registration must be gone before a combination can be registered again.
        foreach (var id in _commands.Keys.ToArray())
        {
            UnregisterHotKey(_window.Handle, id);
        }
        _commands.Clear();
        var refused = new List<string>();
        // Ids restart at 1 on every Apply, which is safe only because all earlier ids were
        // unregistered just above.
        var nextId = 1;
        // Cleared so that a push-to-talk binding that was removed or refused leaves HoldPushToTalk
        // doing nothing.
        _pushToTalk = null;

        var registrations = new List<(string Binding, string Command, string Name)>();
        // The Talkie settings are hidden alongside Talkie everywhere else, so honour them here too:
        // no registration for an app that is switched off means no live hotkey whose action has no
        // window behind it.
        if (!_s.Settings.HideTalkie)
        {
            registrations.AddRange(new[]
            {
                (_s.Settings.TalkieMuteHotkey, ToggleMute, "mute"),
                (_s.Settings.TalkieDeafenHotkey, ToggleDeafen, "deafen"),
            });
        }
        if (!_s.Settings.HideDiscord)
        {
            // Push-to-talk first, so that when two actions share a combination it is the one that
            // takes the hotkey.
            registrations.Add((_s.Settings.DiscordPushToTalkHotkey, PushToTalk, PushToTalk));
            // Actions with no stored shortcut are skipped; an empty or unparsable binding is
            // dropped later by Hotkey.Parse.
            foreach (var action in DiscordActions.All)
            {
                if (_s.Settings.DiscordShortcuts.TryGetValue(action.Id, out var shortcut))
                {
                    registrations.Add((shortcut, DiscordAction + action.Id, $"\"{action.Label}\""));
                }
            }
        }

        foreach (var (binding, command, name) in registrations)
        {
            var parsed = Hotkey.Parse(binding);
            // A binding that does not parse is skipped silently and consumes no id; only refusals
            // by Windows are reported.
            if (parsed is not { } hotkey)
            {
                continue;
            }
            var hotkeyId = nextId++;
            // No-repeat: holding down a toggle would otherwise fire it on every autorepeat.
            if (RegisterHotKey(_window.Handle, hotkeyId, (uint)hotkey.Modifiers | ModNoRepeat, (uint)hotkey.VirtualKey))
            {
                _commands[hotkeyId] = command;
                if (command == PushToTalk)
                {
                    _pushToTalk = hotkey;
                }
            }
            else
            {
                // A combination this service already registered for an earlier entry is refused
                // here too, so the later duplicate shows up in this list.
                refused.Add($"{hotkey} is already taken by another program, so the {name} shortcut does not work.");
            }
        }
        _s.Log.Log($"hotkeys: {_commands.Count} registered" + (refused.Count > 0 ? $", {refused.Count} refused" : ""));
        return refused;
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Messages that are not hotkeys, or carry an id from before the last Apply, are left to
        // other handlers.
        if (msg != WmHotkey || !_commands.TryGetValue(wParam.ToInt32(), out var command))
        {
            return IntPtr.Zero;
        }
        handled = true;
        if (command == PushToTalk)
        {
            HoldPushToTalk();
            return IntPtr.Zero;
        }
        if (command.StartsWith(DiscordAction, StringComparison.Ordinal))
        {
            _s.DiscordView.RunAction(command[DiscordAction.Length..]);
            return IntPtr.Zero;
        }
        // Everything else is a Talkie command id.
        _s.Talkie.SendCommand(command);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Presses Discord's push-to-talk key when the shortcut goes down and releases it when the
    /// shortcut's key comes up. RegisterHotKey reports no release, so a timer samples the key state.
    /// </summary>
    private void HoldPushToTalk()
    {
        // A second WM_HOTKEY while the key is still held is ignored, so the key is pressed once
        // and released once.
        if (_pushToTalk is not { } hotkey || _release is not null)
        {
            return;
        }
        _s.DiscordView.PushToTalk(hotkey, true);
        // At 15 ms the release is noticed within roughly one frame of a typical display.
        _release = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        _release.Tick += (_, _) =>
        {
            // The high bit of GetAsyncKeyState means the key is down now; only the main key is
            // sampled, so releasing a modifier alone does not end the hold.
            if ((GetAsyncKeyState(hotkey.VirtualKey) & 0x8000) != 0)
            {
                return;
            }
            _release?.Stop();
            // Cleared before the release is sent, so the next press can start a new hold.
            _release = null;
            _s.DiscordView.PushToTalk(hotkey, false);
        };
        _release.Start();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    public void Dispose()
    {
        // Dispose does not stop a running release timer.
        foreach (var id in _commands.Keys)
        {
            UnregisterHotKey(_window.Handle, id);
        }
        _window.Dispose();
    }
}
