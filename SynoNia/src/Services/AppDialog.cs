using System.Windows;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using TextBlock = Wpf.Ui.Controls.TextBlock;

namespace SynoNia.Services;

// One WPF-UI message box for the whole app. The result is true only when the primary button is pressed.
public static class AppDialog
{
    public static async Task<bool> AskAsync(string title, string text, string primaryText = "Yes", string secondaryText = "Cancel")
    {
        // Closing the box or pressing the close button both count as false.
        return await Build(title, text, primaryText, secondaryText).ShowDialogAsync() == MessageBoxResult.Primary;
    }

    public static async Task TellAsync(string title, string text, string ok = "OK")
    {
        // With no primary text only the close button shows, so the box acts as a plain notice.
        await Build(title, text, null, ok).ShowDialogAsync();
    }

    public static void Tell(string title, string text)
    {
        // Fire and forget: the caller does not wait, and a fault in the dialog task is not
        // observed here.
        _ = TellAsync(title, text);
    }

    private static MessageBox Build(string title, string text, string? primary, string close)
    {
        MessageBox box = new MessageBox
        {
            Title = title,
            Content = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4)
            },
            CloseButtonText = close,
            MinWidth = 420
        };
        if (primary is not null)
        {
            box.PrimaryButtonText = primary;
            box.PrimaryButtonAppearance = ControlAppearance.Primary;
        }

        // Owner-centre on the window the user is in — leave it unowned with no main window yet.
        Window? main = Application.Current?.MainWindow;
        // Only a main window that is loaded and visible can be the owner; otherwise the box stays
        // unowned.
        if (main is not null && main.IsLoaded && main.IsVisible)
        {
            box.Owner = main;
        }

        return box;
    }
}
