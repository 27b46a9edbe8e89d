/*
 * Fits FullText into at most MaximumLines lines, keeping whole words, and writes the result into
 * Text with explicit line breaks. The text is split on whitespace and each line is filled
 * greedily. Every candidate is measured with FormattedText in the control's own font and DPI. The
 * layout is rebuilt whenever FullText or MaximumLines changes and whenever the render size
 * changes. Wrapping and trimming are switched off in the constructor so the base TextBlock shows
 * the computed lines as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FusePlayer.Controls;

/// <summary>
/// Lays out complete words on a bounded number of lines and appends ellipsis
/// only when the source text exceeds the allocated region.
/// </summary>
public sealed class MultilineEllipsisTextBlock : TextBlock
{
    /// <summary>
    /// Guards against re-entry when assigning Text resizes the control and OnRenderSizeChanged
    /// calls back in.
    /// </summary>
    private bool _isRefreshing;
    private string _fullText = string.Empty;
    /// <summary>
    /// Values below 1 are raised to 1 by the MaximumLines setter.
    /// </summary>
    private int _maximumLines = 3;

    public MultilineEllipsisTextBlock()
    {
        TextWrapping = TextWrapping.NoWrap;
        TextTrimming = TextTrimming.None;
    }

    public string FullText
    {
        get => _fullText;
        set
        {
            _fullText = value ?? string.Empty;
            RefreshEllipsis();
        }
    }

    public int MaximumLines
    {
        get => _maximumLines;
        set
        {
            _maximumLines = Math.Max(1, value);
            RefreshEllipsis();
        }
    }

    public void RefreshEllipsis()
    {
        RefreshEllipsis(ActualWidth);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        RefreshEllipsis(sizeInfo.NewSize.Width);
    }

    private void RefreshEllipsis(double width)
    {
        // Before the first layout ActualWidth is 0, so nothing is built then; the first size
        // change renders the text.
        if (_isRefreshing || width <= 1.0d)
            return;

        _isRefreshing = true;

        try
        {
            Text = BuildVisibleText(width);
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    private string BuildVisibleText(double width)
    {
        string[] words = _fullText.Split(
            [' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries);

        if (words.Length == 0)
            return string.Empty;

        List<string> lines = new(_maximumLines);
        string current = string.Empty;
        bool truncated = false;

        foreach (string word in words)
        {
            string candidate = string.IsNullOrEmpty(current)
                ? word
                : current + " " + word;

            if (Fits(candidate, width))
            {
                current = candidate;
                continue;
            }

            // The word alone is wider than the line, so it becomes the final line, cut and ending
            // in an ellipsis.
            if (string.IsNullOrEmpty(current))
            {
                lines.Add(TrimToWidth(word, width, appendEllipsis: true));
                truncated = true;
                break;
            }

            lines.Add(current);

            // Example with two words fitting per line and MaximumLines 2, for "aa bb cc dd ee":
            // "aa bb" is added, then "cc dd" is added here, and "ee" is dropped.
            if (lines.Count >= _maximumLines)
            {
                truncated = true;
                break;
            }

            // A line was just completed, and the next word cannot fit even on its own line, so it
            // is cut and ends the text.
            if (!Fits(word, width))
            {
                lines.Add(TrimToWidth(word, width, appendEllipsis: true));
                truncated = true;
                break;
            }

            current = word;
        }

        if (!truncated && lines.Count < _maximumLines && !string.IsNullOrEmpty(current))
            lines.Add(current);

        if (!truncated)
            return string.Join(Environment.NewLine, lines);

        if (lines.Count == 0)
            lines.Add(current);

        // The last line always gets an ellipsis, even if it fit. Characters come off its end until
        // the text plus the ellipsis fits, so "cc dd" becomes something like "cc d…".
        lines[^1] = TrimToWidth(lines[^1], width, appendEllipsis: true);
        return string.Join(Environment.NewLine, lines);
    }

    private string TrimToWidth(
        string value,
        double width,
        bool appendEllipsis)
    {
        string suffix = appendEllipsis ? "…" : string.Empty;
        string trimmed = value.TrimEnd();

        // Removes one character at a time and trims trailing spaces after each cut. If nothing
        // fits, only the ellipsis is returned.
        while (trimmed.Length > 0 && !Fits(trimmed + suffix, width))
            trimmed = trimmed[..^1].TrimEnd();

        return trimmed + suffix;
    }

    private bool Fits(string value, double width)
    {
        var typeface = new Typeface(
            FontFamily,
            FontStyle,
            FontWeight,
            FontStretch);

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(
            value,
            CultureInfo.CurrentUICulture,
            FlowDirection,
            typeface,
            FontSize,
            Foreground,
            pixelsPerDip);

        // Trailing whitespace counts toward the width, so a line ending in a space is not judged
        // narrower than it renders.
        return formatted.WidthIncludingTrailingWhitespace <= width;
    }
}
