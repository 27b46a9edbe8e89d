/*
 * Keeps hue, saturation and value in fields and writes SelectedColor from them. Outside changes
 * enter through SelectedColorChanged, which converts RGB to HSV and refreshes the controls; the
 * square, slider and arrow keys edit the fields and go through CommitHsv, while the hex box sets
 * the color directly. _ready holds everything back until InitializeComponent has run, and
 * _updatingControls stops the slider and text box from feeding a refresh back in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// The in-app color picker. HSV is the edit model: every change funnels
/// through one path that updates <see cref="SelectedColor"/> and notifies
/// the outside world (the live preview).
/// </summary>
public partial class FuseColorPicker : UserControl
{
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color),
            typeof(FuseColorPicker),
            new FrameworkPropertyMetadata(
                Colors.Black,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (sender, args) =>
                    ((FuseColorPicker)sender).SelectedColorChanged((Color)args.NewValue)));

    private double _hue;
    private double _saturation;
    private double _value;
    private bool _ready;
    private bool _updatingControls;
    /// <summary>
    /// Set while a change starts from the HSV fields, so the callback keeps them instead of
    /// recomputing.
    /// </summary>
    private bool _fromHsv;
    /// <summary>
    /// Set while a hex entry is applied, so RefreshControls leaves the typed text alone.
    /// </summary>
    private bool _editingHex;
    private readonly SolidColorBrush _hueBrush = new();
    private readonly SolidColorBrush _selectedBrush = new();

    private static readonly DependencyPropertyKey IsInputValidPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsInputValid),
            typeof(bool),
            typeof(FuseColorPicker),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsInputValidProperty =
        IsInputValidPropertyKey.DependencyProperty;

    public FuseColorPicker()
    {
        InitializeComponent();
        SaturationValueSquare.Background = _hueBrush;
        SelectedSwatch.Background = _selectedBrush;
        _ready = true;
        // The callback did nothing before _ready, so this call shows the initial color.
        SelectedColorChanged(SelectedColor);
    }

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set
        {
            // Color.FromRgb fixes alpha at 255, dropping any transparency. An unchanged color
            // raises no callback, so the controls are refreshed directly. Bindings and
            // SetCurrentValue bypass this setter.
            var color = Color.FromRgb(value.R, value.G, value.B);
            if (_ready && SelectedColor == color)
            {
                RefreshControls();
                return;
            }

            SetValue(SelectedColorProperty, color);
        }
    }

    public bool IsInputValid => (bool)GetValue(IsInputValidProperty);

    /// <summary>
    /// Raised for every change of <see cref="SelectedColor"/>, including
    /// external updates.
    /// </summary>
    public event Action<Color>? ColorChanged;

    /// <summary>
    /// Uppercase hex without alpha, e.g. (255,128,0) gives "#FF8000".
    /// </summary>
    public string SelectedHex =>
        $"#{SelectedColor.R:X2}{SelectedColor.G:X2}{SelectedColor.B:X2}";

    private void SelectedColorChanged(Color color)
    {
        if (!_ready)
            return;

        // Skipped for changes from CommitHsv: converting back would lose picks such as saturation
        // at value 0, where black resets saturation to 0 and moves the marker.
        if (!_fromHsv)
        {
            // For (255,128,0): max 1, min 0, so value 1, saturation 1, and with red the maximum
            // hue is 0.502 × 60 ≈ 30.1 degrees.
            var red = color.R / 255d;
            var green = color.G / 255d;
            var blue = color.B / 255d;
            var max = Math.Max(red, Math.Max(green, blue));
            var min = Math.Min(red, Math.Min(green, blue));
            var delta = max - min;

            _value = max;
            _saturation = max == 0 ? 0 : delta / max;
            // A gray has delta 0 and keeps the previous hue, so the slider does not jump.
            if (delta > 0)
            {
                var hue = max == red
                    ? (green - blue) / delta
                    : max == green
                        ? (blue - red) / delta + 2
                        : (red - green) / delta + 4;
                // Adding 360 maps negative results into range, e.g. −0.5 × 60 becomes 330.
                _hue = (hue * 60 + 360) % 360;
            }
        }

        RefreshControls();
        ColorChanged?.Invoke(color);
    }

    private void RefreshControls()
    {
        // Makes the slider and hex handlers ignore the changes below; finally resets it even if a
        // step throws.
        _updatingControls = true;
        try
        {
            _hueBrush.Color = FromHsv(_hue, 1, 1);
            _selectedBrush.Color = SelectedColor;
            HueSlider.Value = _hue;
            if (!_editingHex)
                HexTextBox.Text = SelectedHex;
            RgbText.Text = LocalizationService.FormatKey(
                "Settings.ColorPicker.Rgb",
                SelectedColor.R,
                SelectedColor.G,
                SelectedColor.B);
            SetInputValid(true);
            PositionMarker();
        }
        finally
        {
            _updatingControls = false;
        }
    }

    private void SetInputValid(bool valid)
    {
        SetValue(IsInputValidPropertyKey, valid);
        InputErrorText.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Saturation runs left to right, value bottom to top. A 200-unit square, 10-unit marker,
    /// saturation 0.5 and value 0.25 put the marker at left 95, top 145.
    /// </summary>
    private void PositionMarker()
    {
        Canvas.SetLeft(
            SquareMarker,
            _saturation * SaturationValueSquare.ActualWidth - SquareMarker.Width / 2);
        Canvas.SetTop(
            SquareMarker,
            (1 - _value) * SaturationValueSquare.ActualHeight - SquareMarker.Height / 2);
    }

    private void CommitHsv()
    {
        // SetCurrentValue keeps any binding on SelectedColor. If rounding leaves the color
        // unchanged no callback fires, so the controls are refreshed here to move marker and
        // slider anyway.
        var color = FromHsv(_hue, _saturation, _value);
        _fromHsv = true;
        try
        {
            if (SelectedColor == color)
            {
                RefreshControls();
                return;
            }

            SetCurrentValue(SelectedColorProperty, color);
        }
        finally
        {
            _fromHsv = false;
        }
    }

    private void PickSquare(Point position)
    {
        if (SaturationValueSquare.ActualWidth <= 0
            || SaturationValueSquare.ActualHeight <= 0)
        {
            return;
        }

        // Clamping pins a captured drag outside the square to its edges; the size check above
        // avoids dividing by zero.
        _saturation = Math.Clamp(position.X / SaturationValueSquare.ActualWidth, 0, 1);
        _value = 1 - Math.Clamp(position.Y / SaturationValueSquare.ActualHeight, 0, 1);
        CommitHsv();
    }

    private void Square_OnMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Focus enables the arrow keys after a click; capture keeps move and up events coming once
        // the pointer leaves.
        SaturationValueSquare.Focus();
        SaturationValueSquare.CaptureMouse();
        PickSquare(args.GetPosition(SaturationValueSquare));
        args.Handled = true;
    }

    private void Square_OnMouseMove(object sender, MouseEventArgs args)
    {
        if (!SaturationValueSquare.IsMouseCaptured
            || args.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        PickSquare(args.GetPosition(SaturationValueSquare));
        args.Handled = true;
    }

    private void Square_OnMouseUp(object sender, MouseButtonEventArgs args)
    {
        if (!SaturationValueSquare.IsMouseCaptured)
            return;

        PickSquare(args.GetPosition(SaturationValueSquare));
        SaturationValueSquare.ReleaseMouseCapture();
        args.Handled = true;
    }

    private void Square_OnKeyDown(object sender, KeyEventArgs args)
    {
        // Steps 0.01, or 0.1 with Shift, clamped to 0–1; other keys return unhandled so they keep
        // routing.
        var fine = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.1 : 0.01;
        switch (args.Key)
        {
            case Key.Left: _saturation = Math.Max(0, _saturation - fine); break;
            case Key.Right: _saturation = Math.Min(1, _saturation + fine); break;
            case Key.Up: _value = Math.Min(1, _value + fine); break;
            case Key.Down: _value = Math.Max(0, _value - fine); break;
            default: return;
        }

        CommitHsv();
        args.Handled = true;
    }

    private void Square_OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (_ready)
            PositionMarker();
    }

    private void Hue_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> args)
    {
        if (!_ready || _updatingControls)
            return;

        _hue = args.NewValue;
        CommitHsv();
    }

    private void Hex_OnTextChanged(object sender, TextChangedEventArgs args)
    {
        if (!_ready || _updatingControls)
            return;

        // A missing '#' is added, so "ff8000" is accepted; invalid text shows the error and keeps
        // the color.
        var hex = HexTextBox.Text.Trim();
        if (!hex.StartsWith('#'))
            hex = "#" + hex;

        if (!ThemeAppearance.IsColor(hex))
        {
            SetInputValid(false);
            return;
        }

        // Reads two-digit channels at positions 1, 3 and 5: "#ff8000" gives 255, 128, 0.
        var color = Color.FromRgb(
            byte.Parse(hex.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture),
            byte.Parse(hex.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture),
            byte.Parse(hex.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture));

        _editingHex = true;
        try
        {
            SetInputValid(true);
            SetCurrentValue(SelectedColorProperty, color);
        }
        finally
        {
            _editingHex = false;
        }
    }

    /// <summary>
    /// Valid text is rewritten in canonical "#RRGGBB" form on leaving; invalid text stays with its
    /// error.
    /// </summary>
    private void Hex_OnLostFocus(object sender, KeyboardFocusChangedEventArgs args)
    {
        if (_ready && IsInputValid)
            RefreshControls();
    }

    /// <summary>
    /// For hue 30, saturation 1, value 1: h 0.5, c 1, x 0.5, m 0, sector 0 gives (1, 0.5, 0), so
    /// (255, 128, 0), with 127.5 rounding to even 128. Hue 360 wraps to sector 0; the last arm
    /// covers sector 5.
    /// </summary>
    private static Color FromHsv(double hue, double saturation, double value)
    {
        static byte Channel(double channel) =>
            (byte)Math.Clamp(Math.Round(channel * 255), 0, 255);

        var h = hue % 360 / 60;
        var c = value * saturation;
        var x = c * (1 - Math.Abs(h % 2 - 1));
        var m = value - c;
        var (red, green, blue) = (int)h switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x)
        };

        return Color.FromRgb(Channel(red + m), Channel(green + m), Channel(blue + m));
    }
}
