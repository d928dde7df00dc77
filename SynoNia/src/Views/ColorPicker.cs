/*
 * A WPF button that shows a colour swatch and its code, and on click opens a popup for choosing a
 * colour. The Color dependency property holds the colour: preset swatches, drags on the field and
 * hue strip, typed hex text and the None button all write it, and its change callback ShowColor
 * redraws the swatch, label, dots and hex box from it. HSV state in _h, _s and _v is shared
 * between the pick handlers and ShowColor, so a hue survives while the colour is grey or black.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SynoNia.Views;

/// A colour button that opens a picker: swatches, a saturation/value field, a hue strip and a hex code.
/// The result is `#RRGGBB`.
public sealed class ColorPicker : Button
{
    /// <summary>
    /// Defaults to white and binds two-way unless told otherwise; each change of value runs
    /// ShowColor, so every writer of Color gets a full redraw without calling it.
    /// </summary>
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(string), typeof(ColorPicker),
            new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((ColorPicker)d).ShowColor()));

    public string Color { get => (string)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    /// the ready-made swatches
    static readonly string[] Ready =
    {
        "#FFFFFF", "#C8CCD6", "#7A8194", "#2A2F3D", "#000000",
        "#8B5CF6", "#6C5CE7", "#3B82F6", "#22D3EE", "#10B981",
        "#84CC16", "#FACC15", "#F59E0B", "#F97316", "#EF4444", "#EC4899",
    };

    readonly Border _swatch;
    readonly TextBlock _code;
    readonly System.Windows.Controls.Primitives.Popup _popup;
    readonly Canvas _field;        // saturation × value
    readonly Ellipse _fieldDot;
    readonly Rectangle _hueRect;   // hue
    readonly Border _hueDot;
    readonly Canvas _hueBar;
    readonly TextBox _hex;
    /// <summary>
    /// Hue is in degrees, 0 up to 360; saturation and value are 0 to 1.
    /// </summary>
    double _h, _s, _v;             // current colour as HSV
    /// whether the colour may be cleared to none.
    public bool AllowEmpty { get; set; }

    public ColorPicker()
    {
        _swatch = new Border { Width = 22, Height = 16, CornerRadius = new(3), BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(96, 255, 255, 255)) };
        _code = new TextBlock { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        _field = new() { Width = 200, Height = 130, ClipToBounds = true, Cursor = Cursors.Cross };
        _fieldDot = new() { Width = 10, Height = 10, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
        _hueRect = new() { Width = 200, Height = 12, RadiusX = 3, RadiusY = 3, Cursor = Cursors.Hand };
        _hueDot = new() { Width = 4, Height = 16, Background = System.Windows.Media.Brushes.White, IsHitTestVisible = false };
        _hueBar = new() { Width = 200, Height = 16 };
        _hex = new TextBox { Width = 90, FontSize = 12 };

        // Uses the app's plain Button style, which a subclass would not otherwise pick up, since
        // WPF looks for a style keyed on the subclass type.
        SetResourceReference(StyleProperty, typeof(Button));
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new(8, 4, 8, 4);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(_swatch);
        row.Children.Add(_code);
        Content = row;
        _code.SetResourceReference(TextBlock.ForegroundProperty, "MelvitraText");

        BuildPopup();
        // The placement target is set on every click so the popup drops below this button.
        Click += (_, _) => { _popup.PlacementTarget = this; _popup.IsOpen = true; };
        // The initial draw is done here because the change callback does not run for the default
        // value.
        ShowColor();
    }

    void BuildPopup()
    {
        // the ready list, in a grid of eight columns
        var ready = new System.Windows.Controls.Primitives.UniformGrid { Columns = 8, Margin = new(0, 0, 0, 10) };
        foreach (var code in Ready)
        {
            var sw = new Border
            {
                Width = 20, Height = 20, Margin = new(2), CornerRadius = new(4),
                Background = Brush(code), Cursor = Cursors.Hand, ToolTip = code,
                BorderThickness = new(1), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 255, 255, 255)),
            };
            // Each handler captures its own swatch code, so the clicked swatch sets its own colour
            // and closes the popup.
            sw.MouseLeftButtonUp += (_, _) => { Color = code; _popup.IsOpen = false; };
            ready.Children.Add(sw);
        }

        // the 2-D saturation × value field
        var field = new Rectangle { Width = 200, Height = 130, Fill = new LinearGradientBrush(
            System.Windows.Media.Colors.White, System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0) };
        // A horizontal white-to-clear wash over the pure-hue background lowers saturation towards
        // the left; the clear-to-black overlay below darkens downwards. Neither overlay takes the
        // mouse, so clicks reach the canvas.
        field.IsHitTestVisible = false;
        var black = new Rectangle { Width = 200, Height = 130, Fill = new LinearGradientBrush(
            System.Windows.Media.Color.FromArgb(0, 0, 0, 0), System.Windows.Media.Colors.Black, 90) };
        black.IsHitTestVisible = false;
        _field.Children.Add(field); _field.Children.Add(black); _field.Children.Add(_fieldDot);
        // Capturing the mouse keeps the drag going outside the field; PickField clamps the
        // position to the edges.
        _field.MouseLeftButtonDown += (_, e) => { _field.CaptureMouse(); PickField(e.GetPosition(_field)); };
        _field.MouseMove += (_, e) => { if (_field.IsMouseCaptured) PickField(e.GetPosition(_field)); };
        _field.MouseLeftButtonUp += (_, _) => _field.ReleaseMouseCapture();

        // the hue strip: the full wheel, in hue order
        var hue = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
        // Seven stops at 0, 60 … 360 degrees spread over offsets 0 to 1; the last wraps to 0, so
        // the strip ends on red as it starts.
        for (var h = 0; h <= 6; h++) hue.GradientStops.Add(new(FromHsv(h * 60 % 360, 1, 1), h / 6.0));
        _hueRect.Fill = hue;
        Canvas.SetTop(_hueRect, 2);
        _hueBar.Children.Add(_hueRect); _hueBar.Children.Add(_hueDot);
        _hueBar.MouseLeftButtonDown += (_, e) => { _hueBar.CaptureMouse(); PickHue(e.GetPosition(_hueBar).X); };
        _hueBar.MouseMove += (_, e) => { if (_hueBar.IsMouseCaptured) PickHue(e.GetPosition(_hueBar).X); };
        _hueBar.MouseLeftButtonUp += (_, _) => _hueBar.ReleaseMouseCapture();

        // the code itself, typed or pasted
        _hex.TextChanged += (_, _) => { if (!_setting && Parse(_hex.Text.Trim()) is { } c) Color = Hex(c); };

        var bottom = new DockPanel { Margin = new(0, 10, 0, 0) };
        var none = new System.Windows.Controls.Button { Content = "None", Padding = new(10, 2, 10, 2), Visibility = Visibility.Collapsed };
        none.Click += (_, _) => { Color = ""; _popup.IsOpen = false; };
        DockPanel.SetDock(none, Dock.Right);
        bottom.Children.Add(none);
        var codeLabel = new TextBlock { Text = "Code ", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        codeLabel.SetResourceReference(TextBlock.ForegroundProperty, "MelvitraMuted");
        bottom.Children.Add(codeLabel);
        bottom.Children.Add(_hex);

        var body = new StackPanel { Children = { ready, _field, new Border { Height = 8 }, _hueBar, bottom } };
        var shell = new Border { Padding = new(12), CornerRadius = new(10), Child = body,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(19, 24, 38)), BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255)) };
        _popup.Child = shell;
        _popup.Opened += (_, _) => { none.Visibility = AllowEmpty ? Visibility.Visible : Visibility.Collapsed; ShowColor(); };
    }

    void PickField(Point p)
    {
        // Saturation grows left to right and value falls top to bottom, e.g. a point at (100,
        // 32.5) on the 200×130 field gives s 0.5 and v 0.75.
        _s = Math.Clamp(p.X / _field.Width, 0, 1);
        _v = 1 - Math.Clamp(p.Y / _field.Height, 0, 1);
        Color = Hex(FromHsv(_h, _s, _v));
    }

    void PickHue(double x)
    {
        // The strip's x maps linearly to hue, e.g. x 100 of 200 gives 179.95 degrees.
        _h = Math.Clamp(x / _hueBar.Width, 0, 1) * 359.9;
        // When the colour is black, a hue pick uses full saturation and value so the new hue
        // shows; if only value is zero, value alone is raised to 1.
        Color = Hex(FromHsv(_h, _s == 0 && _v == 0 ? 1 : _s, _v == 0 ? 1 : _v));
    }

    /// <summary>
    /// Set while ShowColor writes the hex box, so the box's TextChanged handler skips that echo and
    /// does not write Color back.
    /// </summary>
    bool _setting;

    void ShowColor()
    {
        _swatch.Background = Parse(Color) is { } c ? new SolidColorBrush(c) : System.Windows.Media.Brushes.Transparent;
        // A colour that does not parse reads "None" when clearing is allowed, and otherwise shows
        // its raw text.
        _code.Text = Parse(Color) is null ? (AllowEmpty ? "None" : Color) : Color.ToUpperInvariant();
        // where the dots sit comes from the colour, not from where they were last dragged to
        if (Parse(Color) is not { } o) return;           // None has no position to draw at
        var (h, s, v) = ToHsv(o);
        // Greys and black carry no hue, so the previous hue is kept and the field and strip do not
        // jump to red.
        if (s > 0.001 && v > 0.001) _h = h;
        _s = s;
        _v = v;
        _field.Background = new SolidColorBrush(FromHsv(_h, 1, 1));
        // The offsets centre the 10-pixel dot on the point, as the 2 does below for the 4-pixel
        // hue marker.
        Canvas.SetLeft(_fieldDot, _s * _field.Width - 5);
        Canvas.SetTop(_fieldDot, (1 - _v) * _field.Height - 5);
        Canvas.SetLeft(_hueDot, _h / 360 * _hueBar.Width - 2);
        _setting = true;
        // The box is left alone while it has focus, so text the user is typing is not replaced
        // under the caret.
        if (!_hex.IsKeyboardFocused) _hex.Text = Color.ToUpperInvariant();
        _setting = false;
    }

    static Brush Brush(string hex) => Parse(hex) is { } c ? new SolidColorBrush(c) : System.Windows.Media.Brushes.Transparent;

    /// <summary>
    /// Only seven characters starting with '#' are read; the rest is parsed as hexadecimal and
    /// split by shifts, e.g. "#3B82F6" gives R 0x3B, G 0x82 and B 0xF6. Anything else returns null.
    /// </summary>
    public static Color? Parse(string hex) => hex is { Length: 7 } && hex[0] == '#'
        && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
        ? System.Windows.Media.Color.FromRgb((byte)(n >> 16), (byte)(n >> 8), (byte)n) : null;

    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Chroma c is v×s, x is its share in the hue's sixty-degree sector, and m lifts all channels
    /// to the value, e.g. (210, 0.5, 0.8) gives c 0.4, x 0.2 and m 0.4.
    /// </summary>
    public static Color FromHsv(double h, double s, double v)
    {
        var c = v * s;
        var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        var m = v - c;
        // The sector picks the channel order; 210 is sector 3, so (0, 0.2, 0.4) plus m gives RGB
        // (102, 153, 204).
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x),
            3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x),
        };
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    public static (double H, double S, double V) ToHsv(Color c)
    {
        var r = c.R / 255.0; var g = c.G / 255.0; var b = c.B / 255.0;
        var max = Math.Max(r, Math.Max(g, b)); var min = Math.Min(r, Math.Min(g, b));
        var d = max - min;
        // Hue comes from whichever channel is largest, e.g. (102, 153, 204) has blue largest with
        // d 0.4, so h is 60 × (−0.5 + 4) = 210.
        var h = d == 0 ? 0 : max == r ? 60 * (((g - b) / d) % 6)
            : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        // A negative hue from the red branch is wrapped into range, and black gets saturation 0
        // rather than dividing by zero.
        return (h < 0 ? h + 360 : h, max == 0 ? 0 : d / max, max);
    }
}
