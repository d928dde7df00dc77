using System.Windows.Controls;

namespace SynoNia.Views;

public partial class CpuInfoPage : UserControl
{
    /// <summary>
    /// Loads the paired XAML, which declares no content of its own.
    /// </summary>
    public CpuInfoPage() => InitializeComponent();
}
