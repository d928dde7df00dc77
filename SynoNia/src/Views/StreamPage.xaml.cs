using System.Windows;
using System.Windows.Input;
using SynoNia.Services;
using SynoNia.ViewModels;

namespace SynoNia.Views;

/// <summary>
/// The Stream page: sign in, open the site to create an account or reset the password, and
/// tidy the typed fields when they lose focus.
/// </summary>
public partial class StreamPage : System.Windows.Controls.UserControl
{
    public StreamPage() => InitializeComponent();

    /// <summary>
    /// async void, so an exception from SignInAsync goes to the dispatcher and not to the caller.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not StreamViewModel viewModel)
        {
            return;
        }

        var password = Pass.Password;
        // Because the box is cleared first, it stays empty even when the sign-in fails.
        Pass.Clear(); // the box is emptied before the sign-in runs
        await viewModel.SignInAsync(password);
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e) => StrmSite.Open("#register");

    private void Forgot_Click(object sender, RoutedEventArgs e) => StrmSite.Open("#forgot");

    /// <summary>
    /// Lets the view model clean up the typed values when one of their fields loses focus.
    /// </summary>
    private void Typed_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is StreamViewModel viewModel)
        {
            viewModel.CleanTypedCommand.Execute(null);
        }
    }

    private void Pass_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter reuses the click path, including the password clearing.
            SignIn_Click(sender, e);
        }
    }
}
