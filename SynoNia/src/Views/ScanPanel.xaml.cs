using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>
/// "Scan for processes to capture": the panel that shows the scan and its results.
/// </summary>
public partial class ScanPanel : UserControl
{
    /// <summary>
    /// Only loads the markup; this class adds no behaviour.
    /// </summary>
    public ScanPanel() => InitializeComponent();
}
