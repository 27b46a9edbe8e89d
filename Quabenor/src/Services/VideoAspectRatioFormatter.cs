/*
 * Builds a "width × height (ratio)" label for a video frame from its stored size, an optional
 * display or pixel aspect, and rotation. The string overload works with exact integer fractions.
 * The double overload first looks for a small whole-number fraction that matches the aspect. Both
 * fall back to the nearest common cinema ratio, or to an approximate decimal.
 */
using System.Globalization;
using System.Numerics;

namespace FusePlayer.Services;

internal static class VideoAspectRatioFormatter
{
    private static readonly (double Value, string Label)[] ReadableRatios =
    [
        (1.0, "1:1"), (4.0 / 3.0, "4:3"), (16.0 / 9.0, "16:9"), (1.85, "1.85:1"),
        (2.35, "2.35:1"), (2.39, "2.39:1"), (2.4, "2.40:1")
    ];
    /// <summary>
    /// The first tolerance decides whether two ratios count as equal; the second, looser one
    /// decides whether an aspect may take a readable label.
    /// </summary>
    private const double EquivalentRatioTolerance = 0.00001, ReadableRatioTolerance = 0.001;

    internal static string FormatResolution(long width, long height, string? displayAspect = null,
        string? pixelAspect = null, int rotation = 0)
    {
        // With a missing or invalid dimension no ratio can be formed, so only the raw numbers are
        // shown.
        if (width <= 0 || height <= 0) return $"{width} × {height}";
        BigInteger numerator = width, denominator = height;
        // A display aspect replaces the stored ratio outright, while a pixel aspect scales it: 720
        // × 480 with "8:9" gives 5760:4320, which reduces to 4:3.
        if (TryFraction(displayAspect, out var displayNumerator, out var displayDenominator))
        { numerator = displayNumerator; denominator = displayDenominator; }
        else if (TryFraction(pixelAspect, out var pixelNumerator, out var pixelDenominator))
        { numerator *= pixelNumerator; denominator *= pixelDenominator; }
        if (SwapsAxes(rotation)) (numerator, denominator) = (denominator, numerator);
        return $"{width} × {height} ({FormatFraction(numerator, denominator)})";
    }

    internal static string FormatResolution(long width, long height, double displayAspect,
        double pixelAspect, int rotation = 0)
    {
        if (width <= 0 || height <= 0) return $"{width} × {height}";
        var storageAspect = (double)width / height;
        var effectiveAspect = IsRatio(displayAspect) ? displayAspect
            : IsRatio(pixelAspect) ? storageAspect * pixelAspect : storageAspect;
        // When the aspect adds nothing beyond the stored size, the exact integer overload gives a
        // cleaner result; rotation is passed on.
        if (!IsRatio(effectiveAspect) || Math.Abs(effectiveAspect / storageAspect - 1) <= EquivalentRatioTolerance)
            return FormatResolution(width, height, rotation: rotation);

        if (SwapsAxes(rotation)) effectiveAspect = 1 / effectiveAspect;
        // The smallest denominator up to 100 whose rounded numerator matches wins: 16/9 fails at
        // denominators 1 through 8 and matches at 9.
        for (var denominator = 1; denominator <= 100; denominator++)
        {
            var numerator = Math.Round(effectiveAspect * denominator);
            if (numerator is > 0 and <= 100
                && Math.Abs(numerator / denominator / effectiveAspect - 1) <= EquivalentRatioTolerance)
                return $"{width} × {height} ({FormatFraction((long)numerator, denominator)})";
        }
        return $"{width} × {height} ({FormatReadableRatio(effectiveAspect)})";
    }

    private static string FormatFraction(BigInteger numerator, BigInteger denominator)
    {
        var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator);
        numerator /= divisor;
        denominator /= divisor;
        // Large reduced terms become a readable ratio instead: 3840 × 1608 reduces to 160:67,
        // about 2.388, which is within 0.001 of 2.39 and prints "2.39:1".
        if (numerator <= 100 && denominator <= 100) return $"{numerator}:{denominator}";
        return FormatReadableRatio((double)numerator / (double)denominator);
    }

    private static string FormatReadableRatio(double aspect)
    {
        var nearest = ReadableRatios.MinBy(candidate => Math.Abs(candidate.Value / aspect - 1));
        return Math.Abs(nearest.Value / aspect - 1) <= ReadableRatioTolerance
            ? nearest.Label : "≈ " + aspect.ToString("0.####", CultureInfo.CurrentCulture) + ":1";
    }

    private static bool TryFraction(string? text, out BigInteger numerator,
        out BigInteger denominator)
    {
        numerator = denominator = BigInteger.Zero;
        // Accepts ':' or '/' as the separator; "1.78" or "4:3:1" do not give exactly two integer
        // parts and are rejected.
        var parts = text?.Split(new[] { ':', '/' }, StringSplitOptions.TrimEntries);
        return parts is { Length: 2 }
            && BigInteger.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out numerator)
            && BigInteger.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out denominator)
            && numerator > 0 && denominator > 0;
    }

    private static bool IsRatio(double value) => double.IsFinite(value) && value > 0;
    private static bool SwapsAxes(int rotation)
    {
        // Wraps negative angles too, so -90 becomes 270 and swaps the axes.
        var normalized = ((rotation % 360) + 360) % 360;
        return normalized is 90 or 270;
    }
}
