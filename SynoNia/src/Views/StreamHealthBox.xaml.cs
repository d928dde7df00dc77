/*
 * Code-behind for the stream health box only loads its markup.
 */
using System.Windows.Controls;

namespace SynoNia.Views;

public partial class StreamHealthBox : UserControl
{
    public StreamHealthBox() => InitializeComponent();
}
