using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>
/// The add-game form. Everything is bound to the view model the page template gives it.
/// </summary>
public partial class AddGamePanel : UserControl
{
    public AddGamePanel() => InitializeComponent();
}
