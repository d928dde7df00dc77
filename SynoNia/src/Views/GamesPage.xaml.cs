using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>
/// The games library: search, filters, grouping and the game cards. Everything is bound to the view model the page template gives it.
/// </summary>
public partial class GamesPage : UserControl
{
    public GamesPage() => InitializeComponent();
}
