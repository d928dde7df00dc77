using System.Windows.Controls;

namespace SynoNia.Views;

public partial class CpuInfoPage : UserControl
{
    /// <summary>
    /// Loads the paired XAML, which binds the CPU's dies and live readings.
    /// </summary>
    public CpuInfoPage() => InitializeComponent();
}
