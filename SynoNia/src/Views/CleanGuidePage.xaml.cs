using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The clean driver reinstall guide; its DataContext is the CleanGuideViewModel.</summary>
public partial class CleanGuidePage : UserControl
{
    public CleanGuidePage() => InitializeComponent();
}
