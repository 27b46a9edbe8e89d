/*
 * Works out stable widths for time text fields, so the fields do not change size as the digits
 * change. A pattern of '8' characters is measured once for each digit, and the widest result is
 * padded and rounded up. FontKey joins every input that affects that measurement into one
 * invariant-culture string.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer.Controls;

internal static class PlayerTextFieldMetrics
{
    internal static string FontKey(TextBlock field) => FormattableString.Invariant(
        $"{VisualTreeHelper.GetDpi(field).PixelsPerDip}|{field.FontSize}|{field.FontFamily}|{field.FontStyle}|{field.FontWeight}|{field.FontStretch}|{field.FlowDirection}|{field.Padding}");

    internal static double NumericCapacity(TextBlock field, string pattern, double minimum)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(field).PixelsPerDip;
        var typeface = new Typeface(field.FontFamily, field.FontStyle, field.FontWeight, field.FontStretch);
        double widest = 0;
        for (char digit = '0'; digit <= '9'; digit++)
        {
            // Every '8' becomes the same digit, so each pass measures a uniform string such as
            // "00:00" or "11:11".
            string text = pattern.Replace('8', digit);
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, field.FlowDirection, typeface, field.FontSize, field.Foreground ?? Brushes.White, pixelsPerDip);
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }
        widest += field.Padding.Left + field.Padding.Right + 2;
        // Rounds up to whole device pixels. With PixelsPerDip 1.25 and a width of 81.1, this gives
        // ceil(101.375) = 102, then 102 / 1.25 = 81.6.
        return Math.Ceiling(Math.Max(minimum, widest) * pixelsPerDip) / pixelsPerDip;
    }
}

public static class PlayerTimeFieldMetrics
{
    public static (double Elapsed, double Duration) Measure(
        TextBlock elapsed,
        TextBlock duration,
        int hourDigits,
        bool milliseconds)
    {
        // The hours get at least two digits: hourDigits 1 gives "88:88:88", and milliseconds
        // extend it to "88:88:88.888". The duration field also gets a leading "-" and a larger
        // minimum.
        string value = new string('8', Math.Max(2, hourDigits)) + ":88:88" + (milliseconds ? ".888" : string.Empty);
        return (
            PlayerTextFieldMetrics.NumericCapacity(elapsed, value, milliseconds ? 125 : 80),
            PlayerTextFieldMetrics.NumericCapacity(duration, "-" + value, milliseconds ? 135 : 90));
    }
}
