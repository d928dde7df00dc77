using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>
/// One game's page: its pinning switch, the verdict and the live per-die load. Everything is bound to the view model the page template gives it.
/// </summary>
public partial class GameDetailPage : UserControl
{
    public GameDetailPage() => InitializeComponent();
}
