/*
 * Builds the WPF buttons that stand for media in the library, either as poster cards for the grid
 * or as rows for the list, and works out the badge or progress a home card shows. Each builder
 * finds the LibraryNavigationButton style and sizes the card. It then shows a fallback poster
 * border at once, queues the real poster image into it, and stacks seen, play and options overlay
 * buttons over it, which appear on hover. Next comes a title with an optional year or detail line.
 * Last, it wraps the result in a Button whose Tag or closure is used when clicked.
 * CreateLibraryMediaItemShell chooses grid or list from _libraryUsesGridView when it is called.
 * GetLibraryHomeCardState returns early with a watched badge or fills in progress fields for a
 * partly played item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Full poster card, used both for plain library paths and, when homeEntry is given, for home
    /// entries. Every trailing optional parameter only replaces a value that would otherwise be
    /// derived from the path, the home entry or the window's grid settings.
    /// </summary>
    private Button CreateLibraryPosterMediaItem(string path, TmdbMediaMetadata? metadata, bool duplicateContext = false, LibraryHomeMediaEntry? homeEntry = null, string? titleOverride = null, string? progressPathOverride = null, FrameworkElement? layoutHost = null, int? itemCountOverride = null, int? columnsOverride = null, (double Width, double Height)? dimensionsOverride = null)
    {
        // FindResource throws when the key is missing, so the TryFindResource fallback is reached
        // when LibraryHome is null or the found resource is not a Style. A null style leaves the
        // button with default styling.
        var style = (LibraryHome as FrameworkElement)?.FindResource("LibraryNavigationButton") as Style
            ?? TryFindResource("LibraryNavigationButton") as Style;
        // A dimensionsOverride replaces the whole calculation. Otherwise the column count comes
        // from columnsOverride or _libraryGridColumns, and layoutHost and itemCountOverride are
        // passed through.
        var dimensions = dimensionsOverride ?? GetLibraryPosterCardDimensions(columnsOverride ?? _libraryGridColumns, layoutHost, itemCountOverride);
        var width = dimensions.Width;
        var height = dimensions.Height;
        var imageHost = new StackPanel
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // ClipToBounds crops the UniformToFill poster to the card size instead of letting it spill
        // over the title below.
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            ClipToBounds = true
        };
        var posterLayer = new Grid();
        border.Child = posterLayer;

        // The fallback border is shown straight away, and the queued load later fills it from
        // PosterLocalPath. The decode width is derived from the card width, so small cards decode
        // small images.
        var poster = CreateLibraryPosterFallback(path);
        poster.Uid = "LibraryPosterImageHost";
        poster.BorderThickness = new Thickness(0);
        // Grid children draw in insertion order: poster first, then the three overlays, then the
        // progress overlay on top.
        posterLayer.Children.Add(poster);
        QueueLibraryBorderImageLoad(poster, metadata?.PosterLocalPath, decodePixelWidth: GetLibraryDecodePixelWidth(width), stretch: Stretch.UniformToFill, margin: new Thickness(0));
        RegisterSeasonMetadataPoster(poster, metadata, homeEntry?.Library, width, height, homeEntry);
        // The home entry object when there is one, else the path string; it becomes the card's Tag
        // and is passed to the seen and play overlays, so those handlers receive either type.
        var actionTag = homeEntry as object ?? path;
        // Null for plain library items. Calls below that use ?? fall back to
        // _selectedMediaLibrary, while the progress overlay and title helpers receive the null
        // itself.
        var displayLibrary = homeEntry?.Library;
        var seenOverlay = CreateLibraryOverlayButton(GetLibrarySelectionButtonContent(path, displayLibrary ?? _selectedMediaLibrary), actionTag, LibrarySeenOverlayButton_OnClick, 28, 5, 5, HorizontalAlignment.Left, VerticalAlignment.Top);
        ConfigureLibrarySelectionButton(seenOverlay);
        var playOverlay = CreateLibraryOverlayButton("▶", actionTag, LibraryPlayOverlayButton_OnClick, 36, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Center);
        // The options overlay gets a richer tag built from path, library, metadata and actionTag.
        // Its margin is set afterwards because the helper is given zero offsets here.
        var optionsOverlay = CreateLibraryOverlayButton("⋮", GetMediaOptionsTag(path, displayLibrary ?? _selectedMediaLibrary, metadata, actionTag), LibraryMediaOptionsButton_OnClick, 30, 0, 0, HorizontalAlignment.Right, VerticalAlignment.Top);
        optionsOverlay.Margin = new Thickness(0, 5, 5, 0);
        posterLayer.Children.Add(seenOverlay);
        posterLayer.Children.Add(playOverlay);
        posterLayer.Children.Add(optionsOverlay);
        // progressPathOverride lets progress be read for a different path than the one the card
        // opens; a home entry also supplies its precomputed CardState.
        AddLibraryProgressOverlay(posterLayer, progressPathOverride ?? path, width, displayLibrary, homeEntry?.CardState);
        // Hover is tracked on posterLayer, so the overlays show only while the pointer is over the
        // poster, not over the title.
        SetLibraryOverlayVisibilityOnHover(posterLayer, seenOverlay, playOverlay, optionsOverlay);
        imageHost.Children.Add(border);

        var content = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Width = width,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Row 0 holds the title and row 1 the optional year; both are Auto, so an absent year
        // takes no space.
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var nameText = new TextBlock
        {
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
            MaxHeight = LibraryPosterTitleHeight,
            Text = !string.IsNullOrWhiteSpace(titleOverride) ? titleOverride : (duplicateContext
                ? GetLibraryDuplicateDisplayTitle(path, metadata)
                : (GetHiddenChildDisplayTitle(path, displayLibrary, metadata) ?? GetLibraryCardTitle(path, metadata, displayLibrary)))
        };
        content.Children.Add(nameText);
        var yearText = GetLibraryCardSecondaryText(metadata, displayLibrary);
        // Only a plain integer from 1800 to 2200 is shown, e.g. "1999" becomes "(1999)". Values
        // such as "1750" or non-numeric text add no year line.
        if (int.TryParse(yearText, out var yearValue) && yearValue >= 1800 && yearValue <= 2200)
        {
            var detailText = new TextBlock
            {
                Text = $"({yearValue})",
                Height = LibraryPosterYearHeight,
                FontSize = 10.5,
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(detailText, 1);
            content.Children.Add(detailText);
        }
        imageHost.Children.Add(content);
        
        // Height NaN lets the card grow to fit poster plus text. The bottom margin is 24 for
        // library items and 5 for home entries, and the right margin depends on the column count.
        var button = new Button
        {
            Style = style,
            Uid = "LibraryPosterCard",
            Width = width,
            Height = double.NaN,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, GetLibraryPosterCardRightMargin(_libraryGridColumns), homeEntry == null ? 24 : 5),
            Tag = actionTag,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = imageHost
        };
        // Plain items share LibraryMediaFile_OnClick; home entries get a closure over homeEntry
        // instead.
        if (homeEntry == null)
        {
            button.Click += LibraryMediaFile_OnClick;
        }
        else
        {
            button.Click += async (_, _) =>
            {
                // Selection mode is checked at click time, so entering or leaving it does not
                // require rebuilding the cards.
                if (_librarySelectionModeActive)
                {
                    ToggleLibraryHomeEntrySelection(homeEntry);
                    return;
                }

                await OpenLibraryHomeMediaAsync(homeEntry);
            };
        }

        return button;
    }

    /// <summary>
    /// Reads _libraryUsesGridView on each call; cards already built keep their layout until they
    /// are recreated.
    /// </summary>
    private Button CreateLibraryMediaItemShell(string path, TmdbMediaMetadata? metadata, bool duplicateContext = false)
    {
        return _libraryUsesGridView
            ? CreateLibraryPosterMediaItemShell(path, metadata, duplicateContext)
            : CreateLibraryListMediaItemShell(path, metadata, duplicateContext);
    }

    /// <summary>
    /// Poster card for a plain library path: no home entry, progress overlay or layout overrides,
    /// every overlay and the Tag use the raw path, and the library context is always
    /// _selectedMediaLibrary or null.
    /// </summary>
    private Button CreateLibraryPosterMediaItemShell(string path, TmdbMediaMetadata? metadata, bool duplicateContext)
    {
        var style = (LibraryHome as FrameworkElement)?.FindResource("LibraryNavigationButton") as Style
            ?? TryFindResource("LibraryNavigationButton") as Style;
        // Sized only from _libraryGridColumns, with no layout host or item count.
        var (width, height) = GetLibraryPosterCardDimensions(_libraryGridColumns);
        var imageHost = new StackPanel
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ClipToBounds = true
        };
        var posterLayer = new Grid();
        border.Child = posterLayer;

        var poster = CreateLibraryPosterFallback(path);
        poster.Uid = "LibraryPosterImageHost";
        poster.BorderThickness = new Thickness(0);
        posterLayer.Children.Add(poster);
        QueueLibraryBorderImageLoad(poster, metadata?.PosterLocalPath, decodePixelWidth: GetLibraryDecodePixelWidth(width), stretch: Stretch.UniformToFill, margin: new Thickness(0));
        RegisterSeasonMetadataPoster(poster, metadata, _selectedMediaLibrary, width, height);
        var seenOverlay = CreateLibraryOverlayButton(GetLibrarySelectionButtonContent(path, _selectedMediaLibrary), path, LibrarySeenOverlayButton_OnClick, 28, 5, 5, HorizontalAlignment.Left, VerticalAlignment.Top);
        ConfigureLibrarySelectionButton(seenOverlay);
        var playOverlay = CreateLibraryOverlayButton("▶", path, LibraryPlayOverlayButton_OnClick, 36, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Center);
        var optionsOverlay = CreateLibraryOverlayButton("⋮", path, LibraryMediaOptionsButton_OnClick, 30, 0, 0, HorizontalAlignment.Right, VerticalAlignment.Top);
        optionsOverlay.Margin = new Thickness(0, 5, 5, 0);
        posterLayer.Children.Add(seenOverlay);
        posterLayer.Children.Add(playOverlay);
        posterLayer.Children.Add(optionsOverlay);
        SetLibraryOverlayVisibilityOnHover(posterLayer, seenOverlay, playOverlay, optionsOverlay);
        imageHost.Children.Add(border);

        var content = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            Width = width
        };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var nameText = new TextBlock
        {
            Text = duplicateContext
                ? GetLibraryDuplicateDisplayTitle(path, metadata)
                : GetLibraryCardTitle(path, metadata, null),
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = LibraryPosterTitleHeight
        };
        content.Children.Add(nameText);
        var yearText = GetLibraryCardSecondaryText(metadata, null);
        if (int.TryParse(yearText, out var yearValue) && yearValue >= 1800 && yearValue <= 2200)
        {
            var detailText = new TextBlock
            {
                Text = $"({yearValue})",
                Height = LibraryPosterYearHeight,
                FontSize = 10.5,
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(detailText, 1);
            content.Children.Add(detailText);
        }
        imageHost.Children.Add(content);

        // The Uid differs from the full card's, which lets shell cards be told apart from full
        // cards.
        var button = new Button
        {
            Style = style,
            Uid = "LibraryPosterCardShell",
            Width = width,
            Height = double.NaN,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, GetLibraryPosterCardRightMargin(_libraryGridColumns), 24),
            Tag = path,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = imageHost
        };
        button.Click += LibraryMediaFile_OnClick;
        return button;
    }

    private Button CreateLibraryListMediaItemShell(string path, TmdbMediaMetadata? metadata, bool duplicateContext)
    {
        var style = (LibraryHome as FrameworkElement)?.FindResource("LibraryNavigationButton") as Style
            ?? TryFindResource("LibraryNavigationButton") as Style;
        // The poster is 10 smaller than the icon column and row height but never below
        // LibraryProgressOverlayHeight. For example, an icon column of 80 gives a 70-wide poster,
        // provided 70 is not below that floor.
        var listDimensions = GetLibraryListItemDimensions(_libraryListSizePercent);
        var height = GetLibraryListItemHeight(listDimensions, false, false);
        var posterDimension = Math.Max(LibraryProgressOverlayHeight, listDimensions.IconColumnWidth - 10);
        var posterHeight = Math.Max(LibraryProgressOverlayHeight, height - 10);
        // ClipToBounds is off so the left-shifted icon host and the spanning seen overlay can draw
        // past the grid's edge.
        var content = new Grid
        {
            ClipToBounds = false
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(listDimensions.IconColumnWidth) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        
        // The TranslateTransform moves the icon 10 left at render time only, so the text column's
        // layout position is unchanged. ClipToBounds crops the poster and play overlay to this
        // box.
        var iconHost = new Grid
        {
            Width = listDimensions.IconColumnWidth,
            Height = height,
            RenderTransform = new TranslateTransform(-10, 0),
            ClipToBounds = true
        };
        var poster = CreateLibraryPosterFallback(path);
        poster.Width = posterDimension;
        poster.Height = posterHeight;
        poster.CornerRadius = new CornerRadius(5);
        poster.BorderThickness = new Thickness(0);
        poster.HorizontalAlignment = HorizontalAlignment.Center;
        poster.VerticalAlignment = VerticalAlignment.Center;
        iconHost.Children.Add(poster);
        QueueLibraryBorderImageLoad(poster, metadata?.PosterLocalPath, decodePixelWidth: GetLibraryDecodePixelWidth(posterDimension), stretch: Stretch.UniformToFill, margin: new Thickness(0));
        // Created here but added to the outer grid later, so iconHost's clipping does not cut it
        // off.
        var seenOverlay = CreateLibraryOverlayButton(GetLibrarySelectionButtonContent(path, _selectedMediaLibrary), path, LibrarySeenOverlayButton_OnClick, 24, -5, 5, HorizontalAlignment.Left, VerticalAlignment.Top);
        ConfigureLibrarySelectionButton(seenOverlay);
        var playOverlay = CreateLibraryOverlayButton("▶", path, LibraryPlayOverlayButton_OnClick, 30, 0, 0, HorizontalAlignment.Center, VerticalAlignment.Center);
        iconHost.Children.Add(playOverlay);
        Grid.SetColumn(iconHost, 0);
        content.Children.Add(iconHost);

        var textHost = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true
        };
        textHost.Children.Add(new TextBlock
        {
            Text = duplicateContext
                ? GetLibraryDuplicateDisplayTitle(path, metadata)
                : GetLibraryCardTitle(path, metadata, null),
            Foreground = ThemeService.Brush("TextPrimaryShade023"),
            FontSize = listDimensions.TitleFontSize,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        var detailText = GetLibraryCardSecondaryText(metadata, null);
        // Unlike the poster cards, any non-blank secondary text is shown in the list, not only a
        // year.
        if (!string.IsNullOrWhiteSpace(detailText))
        {
            textHost.Children.Add(new TextBlock
            {
                Text = detailText,
                Margin = new Thickness(0, Math.Max(2, 3 * listDimensions.Scale), 0, 0),
                Foreground = ThemeService.Brush("TextSecondaryShade035"),
                FontSize = listDimensions.SecondaryFontSize,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Grid.SetColumn(textHost, 1);
        content.Children.Add(textHost);

        // Placed in the same column as the text and stretched over it, so the options button sits
        // at the text area's top right.
        var optionsHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var optionsOverlay = CreateLibraryOverlayButton("⋮", path, LibraryMediaOptionsButton_OnClick, 28, 0, 0, HorizontalAlignment.Right, VerticalAlignment.Top);
        optionsOverlay.Margin = new Thickness(0, 5, -5, 0);
        optionsHost.Children.Add(optionsOverlay);
        Grid.SetColumn(optionsHost, 1);
        content.Children.Add(optionsHost);
        // Spans both columns and is added last, so it draws above the icon, text and options
        // hosts.
        Grid.SetColumn(seenOverlay, 0);
        Grid.SetColumnSpan(seenOverlay, 2);
        content.Children.Add(seenOverlay);

        // No Width is set; Stretch content alignment lets the grid fill whatever width the list
        // gives the row.
        var button = new Button
        {
            Style = style,
            Uid = "LibraryListMediaItemShell",
            Height = height,
            Tag = path,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content
        };
        button.Click += LibraryMediaFile_OnClick;
        // Unlike poster cards, hover is tracked on the whole row button.
        SetLibraryOverlayVisibilityOnHover(button, seenOverlay, playOverlay, optionsOverlay);
        return button;
    }

    /// <summary>
    /// Produces either a watched badge, series progress text, timeline progress, or an empty state.
    /// Watch counts use the given path, while timeline progress uses the resolved display path.
    /// </summary>
    private LibraryHomeCardState GetLibraryHomeCardState(string path, MediaLibraryData? libraryOverride)
    {
        var state = new LibraryHomeCardState();
        var displayPath = ResolveLibraryProgressDisplayPath(path, libraryOverride);
        var progress = GetLibraryMediaProgressState(displayPath);

        // Series case: 3 of 10 watched gives "3 / 10" and goes on to the progress check. 10 of 10
        // gives the localized "Vu" and returns with no progress. A count of 0 of 0 also counts as
        // completed.
        if (TryGetLibrarySeriesEpisodeWatchCounts(path, libraryOverride, out var viewedCount, out var totalCount))
        {
            var isCompleted = viewedCount >= totalCount;
            state.ViewedBadgeText = isCompleted
                ? LocalizationService.Get("Vu")
                : $"{viewedCount} / {totalCount}";
            if (isCompleted)
            {
                return state;
            }
        }
        else if (IsLibraryMediaCardWatched(path, libraryOverride))
        {
            state.ViewedBadgeText = LocalizationService.Get("Vu");
            return state;
        }

        // Progress is filled only when the display path is not marked watched, the state can be
        // updated from current media, it is not watched itself, and playback has passed the
        // started threshold.
        if (!IsLibraryMediaWatched(displayPath) &&
            progress.CanUpdateFromCurrentMedia &&
            !progress.IsWatched &&
            HasReachedStartedThreshold(progress.PositionMilliseconds, progress.DurationMilliseconds))
        {
            state.ProgressPercent = progress.ProgressPercent;
            state.DurationMilliseconds = progress.DurationMilliseconds;
            // Stores duration minus position clamped into 0..duration. For example, 3,600,000 and
            // 900,000 give 2,700,000, and a position beyond the duration gives 0.
            state.ElapsedMilliseconds = Math.Clamp(progress.DurationMilliseconds - progress.PositionMilliseconds, 0, progress.DurationMilliseconds);
            state.EpisodeLabel = GetLibraryProgressEpisodeLabel(displayPath, libraryOverride);
        }
        return state;
    }
}
