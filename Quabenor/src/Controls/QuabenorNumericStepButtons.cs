/*
 * Vertical pair of step buttons tied to a TextBox, sharing one stepping path with the unmodified
 * Up and Down arrow keys. Stepping runs through two delegates, one asking whether a direction can
 * move and one applying it; the bounded decimal constructor supplies them from a DecimalRange,
 * which parses the text, clamps, and writes the formatted result back. Enablement is recomputed
 * when the text or enabled state changes, and steps are refused while the box is disabled or
 * read-only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Controls;

/// <summary>
/// Compact increment and decrement controls for a bounded numeric TextBox. They use the same stepping as the Up and Down arrow keys.
/// </summary>
public sealed class QuabenorNumericStepButtons : StackPanel
{
    /// <summary>
    /// Lets the TextBox carry its step buttons; the constructor stores the panel on it.
    /// </summary>
    public static readonly DependencyProperty InlineContentProperty = DependencyProperty.RegisterAttached(
        "InlineContent",
        typeof(UIElement),
        typeof(QuabenorNumericStepButtons),
        new PropertyMetadata(null));

    public static UIElement GetInlineContent(DependencyObject target) => (UIElement)target.GetValue(InlineContentProperty);
    public static void SetInlineContent(DependencyObject target, UIElement value) => target.SetValue(InlineContentProperty, value);

    private readonly TextBox _input;
    private readonly Func<int, bool> _canStep;
    private readonly Action<int> _applyStep;
    /// <summary>
    /// Null when the delegate constructor is used directly, so TryRead then reports failure.
    /// </summary>
    private readonly DecimalRange? _range;
    private readonly Button _decrease;
    private readonly Button _increase;

    internal QuabenorNumericStepButtons(TextBox input, double minimum, double maximum, double step, Func<double> lastValid)
        : this(input, new DecimalRange(input, minimum, maximum, step, lastValid))
    {
    }

    /// <summary>
    /// Passes the range's own methods as the delegates, then keeps the range for TryRead.
    /// </summary>
    private QuabenorNumericStepButtons(TextBox input, DecimalRange range)
        : this(input, range.CanStep, range.Step)
    {
        _range = range;
    }

    internal QuabenorNumericStepButtons(TextBox input, Func<int, bool> canStep, Action<int> applyStep)
    {
        _input = input;
        _canStep = canStep;
        _applyStep = applyStep;
        Orientation = Orientation.Vertical;
        VerticalAlignment = VerticalAlignment.Center;

        _decrease = CreateButton("\uE70D", "Common.Number.Decrease", -1);
        _increase = CreateButton("\uE70E", "Common.Number.Increase", 1);
        // Increase goes in first so it sits above decrease in the vertical stack.
        Children.Add(_increase);
        Children.Add(_decrease);
        SetInlineContent(input, this);

        input.TextChanged += (_, _) => UpdateButtons();
        input.IsEnabledChanged += (_, _) => UpdateButtons();
        input.PreviewKeyDown += (_, args) =>
        {
            // Only bare Up and Down are taken; with any modifier held the keys keep their usual
            // behaviour.
            if (Keyboard.Modifiers != ModifierKeys.None || args.Key is not (Key.Up or Key.Down))
            {
                return;
            }

            if (!CanEdit)
            {
                return;
            }

            StepBy(args.Key == Key.Up ? 1 : -1);
            // Selecting the new text lets the next typed value replace it.
            _input.SelectAll();
            args.Handled = true;
        };
        UpdateButtons();
    }

    internal bool TryRead(out double value)
    {
        value = 0;
        return _range is not null && _range.TryRead(out value);
    }

    private bool CanEdit => _input.IsEnabled && !_input.IsReadOnly;

    /// <summary>
    /// Up to twelve decimals with trailing zeros dropped, in the current culture: 2.50 shows as
    /// 2.5, or 2,5 where the comma is the separator.
    /// </summary>
    internal static string Format(double value) => value.ToString("0.############", LocalizationService.CurrentCulture);

    private void StepBy(int direction)
    {
        if (CanEdit && _canStep(direction))
        {
            _applyStep(direction);
        }
    }

    private void UpdateButtons()
    {
        _decrease.IsEnabled = CanEdit && _canStep(-1);
        _increase.IsEnabled = CanEdit && _canStep(1);
    }

    private Button CreateButton(string glyph, string labelKey, int direction)
    {
        var label = LocalizationService.GetKey(labelKey);
        var button = new Button
        {
            Width = 24,
            Height = 17,
            Padding = new Thickness(0),
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 10,
            Content = glyph,
            ToolTip = label
        };
        button.SetResourceReference(StyleProperty, "FuseIconButton");
        button.SetResourceReference(Control.ForegroundProperty, "IconAccentBrush");
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => StepBy(direction);
        return button;
    }

    private sealed class DecimalRange
    {
        private readonly TextBox _input;
        private readonly Func<double> _lastValid;
        private readonly double _minimum;
        private readonly double _maximum;
        private readonly double _step;

        internal DecimalRange(TextBox input, double minimum, double maximum, double step, Func<double> lastValid)
        {
            // Both range errors are reported under the maximum parameter name.
            if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum > maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }

            if (!double.IsFinite(step) || step <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(step));
            }

            _input = input;
            _minimum = minimum;
            _maximum = maximum;
            _step = step;
            _lastValid = lastValid;
        }

        /// <summary>
        /// Maps commas to points before an invariant parse, so either separator reads; only a sign
        /// and a decimal point are allowed, and an out-of-range value counts as failure.
        /// </summary>
        internal bool TryRead(out double value)
        {
            return double.TryParse(
                       _input.Text.Trim().Replace(',', '.'),
                       NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                       CultureInfo.InvariantCulture,
                       out value) &&
                   double.IsFinite(value) &&
                   value >= _minimum &&
                   value <= _maximum;
        }

        /// <summary>
        /// Unreadable text falls back to the last valid value clamped into range, or the minimum if
        /// that is not finite. With range 0 to 10, unreadable text and a last valid value of 12
        /// give 10, so stepping up is refused.
        /// </summary>
        private double Current()
        {
            if (TryRead(out var value))
            {
                return value;
            }

            var lastValid = _lastValid();
            return double.IsFinite(lastValid) ? Math.Clamp(lastValid, _minimum, _maximum) : _minimum;
        }

        /// <summary>
        /// Judged on the same fallback value Step uses, so enablement and stepping agree.
        /// </summary>
        internal bool CanStep(int direction) => direction >= 0 ? Current() < _maximum : Current() > _minimum;

        internal void Step(int direction)
        {
            // Clamping absorbs overshoot: range 0 to 1, step 0.25 and text 0.9 step up to 1, not
            // 1.15.
            var value = Math.Clamp(Current() + direction * _step, _minimum, _maximum);
            // SetCurrentValue changes the text without replacing a binding on it; the resulting
            // TextChanged refreshes the buttons.
            _input.SetCurrentValue(TextBox.TextProperty, QuabenorNumericStepButtons.Format(value));
        }
    }
}
