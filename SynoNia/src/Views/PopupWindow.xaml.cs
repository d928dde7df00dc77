using System.Windows;
using Wpf.Ui.Controls;

namespace SynoNia.Views;

/// <summary>
/// A small themed window that shows one page and a note for the tray menu. Its close button
/// closes it.
/// </summary>
public partial class PopupWindow : FluentWindow
{
    /// <summary>
    /// No default is given, so Page is null until something sets it.
    /// </summary>
    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(object), typeof(PopupWindow));

    /// <summary>
    /// The default of "" keeps the string cast in Note from yielding null unless null is set on
    /// purpose.
    /// </summary>
    public static readonly DependencyProperty NoteProperty =
        DependencyProperty.Register(nameof(Note), typeof(string), typeof(PopupWindow), new PropertyMetadata(""));

    public object Page { get => GetValue(PageProperty); set => SetValue(PageProperty, value); }

    public string Note { get => (string)GetValue(NoteProperty); set => SetValue(NoteProperty, value); }

    public PopupWindow() => InitializeComponent();

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
