using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SynoNia.ViewModels;

/// <summary>0 to 100 loaded, as the bar's height out of 44. Never below 2, so 1 or 2
/// loaded threads still reads as something rather than as an empty bar.</summary>
public sealed class LoadToHeightConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is double d ? Math.Max(2, Math.Round(d / 100 * 44)) : 2d;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}

/// <summary>Picks the accent brush when true and the muted one when false.</summary>
public sealed class BoolToBrushConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // The parameter is "onKey|offKey"; with no parameter the two Melvitra keys are used. A
        // parameter without '|' leaves a[1] out of range.
        var (on, off) = (p as string ?? "MelvitraAccent|MelvitraOtherDie").Split('|') switch
        {
            var a => (a[0], a[1]),
        };
        // Only a boxed true picks the first key; false, null or other values pick the second.
        var key = value is true ? on : off;
        return Application.Current.Resources[key];
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}

/// <summary>Inverse of BoolToVis.</summary>
public sealed class InverseBoolToVisConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) =>
        throw new NotSupportedException();
}

/// <summary>Checks a RadioButton when the bound enum value's name equals the
/// ConverterParameter, and sets that value back when the button is checked.</summary>
public sealed class EnumRadioConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true && parameter is string s ? Enum.Parse(targetType, s, true) : Binding.DoNothing;
}
