using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using FusePlayer.Models;
using FusePlayer.Services;
using Path = System.IO.Path;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private bool _libraryPresentationPersistenceQueued;

    /// <summary>
    /// Round overlay button of a card (selection, play, options). The two offsets are the margins
    /// on the sides the button is aligned to (none by default: a centred button); a selection
    /// glyph "○" / "✓" becomes its shape.
    /// </summary>
    internal Button CreateLibraryOverlayButton(
        object content,
        object? tag,
        RoutedEventHandler onClick,
        double size,
        double horizontalOffset = 0,
        double verticalOffset = 0,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment verticalAlignment = VerticalAlignment.Center)
    {
        var button = new Button
        {
            Style = LibraryHome?.TryFindResource("LibraryOverlayCircleButton") as Style
                ?? TryFindResource("LibraryOverlayCircleButton") as Style,
            Width = size,
            Height = size,
            Padding = new Thickness(0),
            Tag = tag,
            FontSize = Math.Max(8, Math.Round(size * .45)),
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = new Thickness(
                horizontalAlignment == HorizontalAlignment.Right ? 0 : horizontalOffset,
                verticalAlignment == VerticalAlignment.Bottom ? 0 : verticalOffset,
                horizontalAlignment == HorizontalAlignment.Right ? horizontalOffset : 0,
                verticalAlignment == VerticalAlignment.Bottom ? verticalOffset : 0),
            Content = content is "✓" or "○" ? CreateLibraryOverlaySelectionGlyph((string)content, size) : content
        };
        // The three-dots button is the one RegisterCardQuickActions pairs with the selection toggle.
        if (content is "⋮")
            button.Uid = "LibraryThreeDotsOverlay";
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// "✓" gives a check mark Path, anything else an Ellipse ring. Both follow the button's
    /// foreground and scale with its width.
    /// </summary>
    private static FrameworkElement CreateLibraryOverlaySelectionGlyph(string glyph, double width)
    {
        var size = Math.Max(8, (double.IsNaN(width) ? 24 : width) * .45);
        var foreground = new Binding(nameof(Control.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
        };
        Shape shape = glyph == "✓"
            ? new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 0,5 L 4,9 L 12,1"),
                Stretch = Stretch.Uniform,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            }
            : new Ellipse { StrokeThickness = 1.5 };
        shape.Width = size;
        shape.Height = size;
        shape.HorizontalAlignment = HorizontalAlignment.Center;
        shape.VerticalAlignment = VerticalAlignment.Center;
        shape.SetBinding(Shape.StrokeProperty, foreground);
        return shape;
    }

    /// <summary>
    /// Overlays are shown while the pointer is over the host and otherwise follow their own
    /// visibility rules (a checked selection toggle stays visible).
    /// </summary>
    private void SetLibraryOverlayVisibilityOnHover(FrameworkElement host, params Button[] overlays)
    {
        var scope = new HeaderButtonVisibilityScope
        {
            owner = this,
            observed = RegisterCardQuickActions(host, overlays)
        };
        foreach (var button in scope.observed)
            scope.UpdateOpacity(button);
        host.MouseEnter += scope.OnMouseEnter;
        host.MouseLeave += scope.OnMouseLeave;
    }

    /// <summary>
    /// Adds the "Vu" / "x / y" badge or, for a started media, a bar with the remaining time at
    /// the bottom of the card. Without a cached state it is computed from the path.
    /// </summary>
    private void AddLibraryProgressOverlay(Grid host, string path, double width, MediaLibraryData? library, LibraryHomeCardState? cardState)
    {
        var state = cardState ?? GetLibraryHomeCardState(path, library);
        if (!string.IsNullOrWhiteSpace(state.ViewedBadgeText))
            AddLibraryViewedBadge(host, state.ViewedBadgeText);
        if (state.ProgressPercent is not { } percent || !double.IsFinite(percent))
            return;

        var overlay = new Grid
        {
            Tag = "LibraryProgressOverlay",
            Height = LibraryProgressOverlayHeight,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
            IsHitTestVisible = false
        };
        overlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        overlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4) });
        // ElapsedMilliseconds holds the remaining time (see GetLibraryHomeCardState).
        var remaining = TimeSpan.FromMilliseconds(Math.Max(0, state.ElapsedMilliseconds));
        var remainingText = remaining.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0} h {1:00} min", (int)remaining.TotalHours, remaining.Minutes)
            : string.Format(CultureInfo.InvariantCulture, "{0} min", Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes)));
        var text = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(state.EpisodeLabel) ? remainingText : state.EpisodeLabel + " · " + remainingText,
            Foreground = Brushes.White,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        overlay.Children.Add(text);
        var bar = new Border
        {
            Width = Math.Max(0, width) * Math.Clamp(percent, 0, 100) / 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ThemeService.Brush("IconAccentBrush")
        };
        Grid.SetRow(bar, 1);
        overlay.Children.Add(bar);
        if (host.RowDefinitions.Count > 1)
            Grid.SetRow(overlay, 0);
        host.Children.Add(overlay);
    }

    /// <summary>Decode width in device pixels for an image shown <paramref name="width"/> wide.</summary>
    private int GetLibraryDecodePixelWidth(double width)
    {
        var scale = CheckAccess() ? VisualTreeHelper.GetDpi(this).DpiScaleX : 1d;
        return Math.Max(1, (int)Math.Ceiling((double.IsFinite(width) ? width : 0) * scale));
    }

    /// <summary>
    /// List row sizes at a zoom percent; at 100 % a 90×70 cell holding an 80×60 thumbnail.
    /// </summary>
    private static LibraryListItemDimensions GetLibraryListItemDimensions(double percent)
    {
        var scale = GetLibraryVisualScale(percent);
        return new LibraryListItemDimensions(
            scale,
            Math.Round(70 * scale),
            Math.Round(90 * scale),
            Math.Round(80 * scale),
            Math.Round(60 * scale),
            Math.Round(15 * scale, 1),
            Math.Round(12 * scale, 1),
            Math.Round(26 * scale));
    }

    private string GetLibraryCardTitle(string path, TmdbMediaMetadata? metadata, MediaLibraryData? owner = null)
    {
        var library = owner ?? _selectedMediaLibrary;
        if (library != null)
            return GetHomeMediaTitle(library, path, metadata);
        var title = !string.IsNullOrWhiteSpace(metadata?.DisplayTitle)
            ? metadata.DisplayTitle.Trim()
            : Path.GetFileNameWithoutExtension(path);
        return metadata != null && IsSeriesMedia(metadata, null!) ? StripSeriesEpisodeSuffix(title) : title;
    }

    private static string? GetLibraryCardSecondaryText(TmdbMediaMetadata? metadata, MediaLibraryData? library = null) =>
        GetHomeMediaSecondaryText(library!, metadata);

    /// <summary>
    /// Duplicates share one title, so the file name is added to tell the copies apart.
    /// </summary>
    private string GetLibraryDuplicateDisplayTitle(string path, TmdbMediaMetadata? metadata)
    {
        var title = GetLibraryCardTitle(path, metadata, null);
        var fileName = Path.GetFileName(path);
        return string.IsNullOrWhiteSpace(fileName) || string.Equals(title, Path.GetFileNameWithoutExtension(path), StringComparison.OrdinalIgnoreCase)
            ? title
            : $"{title} ({fileName})";
    }

    private static readonly Regex SeriesEpisodeSuffixPattern = new(
        @"[\s._\-–—:]*(?:\b[Ss]\d{1,3}\s*[Ee]\d{1,4}|\b\d{1,2}x\d{2,3}\b|\b[Ee]pisode\s*\d+|\b[ÉéEe]pisode\s*\d+).*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// "Show - S01E02 - Pilot" gives "Show"; a title made only of the episode code is kept.
    /// </summary>
    private static string StripSeriesEpisodeSuffix(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return title;
        var stripped = SeriesEpisodeSuffixPattern.Replace(title, string.Empty).Trim();
        return stripped.Length == 0 ? title.Trim() : stripped;
    }

    /// <summary>
    /// Lower case, accents removed, every run of other characters than letters and digits
    /// turned into one space.
    /// </summary>
    private static string NormalizeSearchText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;
        foreach (var character in value.Normalize(NormalizationForm.FormD))
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(character))
            {
                if (pendingSpace && builder.Length > 0)
                    builder.Append(' ');
                pendingSpace = false;
                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                pendingSpace = true;
            }
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Metadata already loaded for the library view, else the stored metadata of the file.
    /// </summary>
    private bool TryGetKnownPlaybackMetadata(string? path, out TmdbMediaMetadata? metadata)
    {
        metadata = null;
        if (string.IsNullOrWhiteSpace(path))
            return false;
        if (_libraryMetadataByFile.TryGetValue(path, out var cached))
        {
            metadata = cached;
            return true;
        }
        metadata = _mediaRepository.LoadForFiles(new[] { path }).GetValueOrDefault(path);
        return metadata != null;
    }

    /// <summary>
    /// Several presentation changes in one pass are saved with a single session write.
    /// </summary>
    private void QueueLibraryPresentationPersistence()
    {
        if (_isClosing || _libraryPresentationPersistenceQueued)
            return;
        _libraryPresentationPersistenceQueued = true;
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                _libraryPresentationPersistenceQueued = false;
                if (!_isClosing)
                    PersistSession();
            }));
    }

    private void UpdateLibraryViewModeControls()
    {
        if (LibraryListViewButton is null || LibraryGridViewButton is null)
            return;
        ApplyViewModeControls(!_libraryUsesGridView);
    }

    /// <summary>
    /// After a switch between grid and list, the shown cards are laid out again in the new view.
    /// </summary>
    private void RefreshLibraryMediaItemsForView()
    {
        var sourcePaths = _libraryVirtualRows.SelectMany(row => row.Cards)
                                             .Select(card => card.Path)
                                             .ToArray();
        if (sourcePaths.Length == 0)
            return;
        SetLibraryVirtualItems(sourcePaths, _libraryVirtualDuplicateContext);
    }

    /// <summary>
    /// Metadata shown on the detail page: the full record loaded for the file wins, the given one
    /// fills its gaps, and a series gets its series presentation (status, overview, cast).
    /// </summary>
    private TmdbMediaMetadata? PrepareLibraryDetailMetadata(string path, TmdbMediaMetadata? metadata)
    {
        if (metadata == null)
            return null;
        var full = _libraryFullMetadataByFile.GetValueOrDefault(path);
        var merged = MergeLibraryDetailMetadata(full, metadata) ?? metadata;
        return BuildSeriesPresentationMetadata(path, merged) ?? merged;
    }
}
