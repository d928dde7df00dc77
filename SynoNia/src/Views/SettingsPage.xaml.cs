using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SynoNia.Core.Talkie;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>
/// The settings, section by section. The page scrolls back to the top when the section changes,
/// and the shortcut fields record the keys that are pressed in them.
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();

        // The PropertyChanged handler moves from the old SettingsViewModel to the new one each
        // time the DataContext changes.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SettingsViewModel old)
            {
                old.PropertyChanged -= OnSettingsChanged;
            }
            if (e.NewValue is SettingsViewModel settings)
            {
                settings.PropertyChanged += OnSettingsChanged;
            }
        };
    }

    private void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs p)
    {
        if (p.PropertyName == nameof(SettingsViewModel.Section))
        {
            Pages.ScrollToTop();
        }
    }

    private void OnHotkeyFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel)
        {
            viewModel.HotkeyNote = "Press the keys now. Esc leaves it as it is, Backspace removes it.";
        }
    }

    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { Tag: string action } || DataContext is not SettingsViewModel viewModel)
        {
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F is
        // read as F.
        var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
        // Tab is left unhandled so focus can still move out of the field.
        if (pressed == Key.Tab)
        {
            return;
        }

        // The page decides what the keys do: the text box does not type them.
        e.Handled = true;

        // A modifier pressed alone is swallowed and nothing is stored, so recording waits for the
        // main key.
        if (pressed is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt
            or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }

        // Esc leaves the stored shortcut unchanged and only drops focus.
        if (pressed == Key.Escape)
        {
            Keyboard.ClearFocus();
            viewModel.HotkeyNote = ""; // the page says what to do again on the next focus
            return;
        }

        if (pressed is Key.Back or Key.Delete)
        {
            viewModel.SetHotkey(action, "");
            return;
        }

        // Modifiers are read from the keyboard state at the time of the key press, not from the
        // event's key.
        var modifiers = HotkeyModifiers.None;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) modifiers |= HotkeyModifiers.Control;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers |= HotkeyModifiers.Shift;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers |= HotkeyModifiers.Win;

        // A null result means the combination is refused, for example a bare letter without Ctrl
        // or Alt.
        var hotkey = Hotkey.FromKeyPress(modifiers, KeyInterop.VirtualKeyFromKey(pressed));
        if (hotkey is not null)
        {
            viewModel.SetHotkey(action, hotkey.ToString());
        }
        else
        {
            viewModel.HotkeyNote = "That does not work as a shortcut: a letter or a number needs Ctrl or Alt with it.";
        }
    }
}
