using System.Windows.Controls;

namespace SynoNia.Views;

/// <summary>The PC Checkup page; its DataContext is the CheckupViewModel.</summary>
public partial class CheckupPage : UserControl
{
    public CheckupPage() => InitializeComponent();
}
