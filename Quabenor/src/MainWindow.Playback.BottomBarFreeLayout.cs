/*
 * Lays out the bottom bar's free-layout canvas and keeps the layout preview overlays and library
 * detail sections in sync with their settings. PositionBottomBarFreeLayout sizes the title first.
 * It then takes computed or saved item centers and adjusts them in a fixed order: mute gap, center
 * lock, classic transport order, overlap resolution. Only then does it write Canvas.Left/Top and
 * refresh the preview's item bounds and guide line. The guide line update is coalesced through the
 * dispatcher. Separately, a content rating is picked through a country fallback chain, and the
 * library detail cast and related-media sections are shown or collapsed from user toggles.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Moves the mute button so it sits directly left of fullscreen, one spacing apart, closing
    /// whatever gap the volume control would leave. Example: fullscreen center 500, both widths 32,
    /// spacing 8 gives a mute center of 500 - 16 - 8 - 16 = 460.
    /// </summary>
    private void RemoveEphemeralVolumeGap(List<(string Id, double Center)> positions, BottomBarLayoutPresetData preset, double width)
    {
        // Skipped while the layout preview is active, so the editor shows saved positions rather
        // than this runtime-only adjustment.
        if (!_autoCompactMissingBottomBarItems || _bottomBarLayoutPreviewActive)
        {
            return;
        }

        int style = _volumeControlStyle;
        // Only volume styles 1 and 2 trigger the adjustment; every other style keeps mute where it
        // was placed.
        if (style < 1 || style > 2)
        {
            return;
        }

        int muteIndex = positions.FindIndex(item => string.Equals(item.Id, "mute", StringComparison.OrdinalIgnoreCase));
        int fullscreenIndex = positions.FindIndex(item => string.Equals(item.Id, "fullscreen", StringComparison.OrdinalIgnoreCase));
        // Requires both items and mute already left of fullscreen; if the order is reversed,
        // pulling mute leftward would move it past fullscreen.
        if (muteIndex < 0 || fullscreenIndex < 0 || positions[muteIndex].Center >= positions[fullscreenIndex].Center)
        {
            return;
        }

        int spacing = Math.Clamp(preset.Spacing, 0, 24);
        // Widths are capped at the canvas width so one oversized element cannot push the computed
        // center far off the bar.
        double muteWidth = Math.Min(width, GetBottomBarLayoutElementWidth("mute"));
        double fullscreenWidth = Math.Min(width, GetBottomBarLayoutElementWidth("fullscreen"));
        double muteCenter = positions[fullscreenIndex].Center - fullscreenWidth / 2d - spacing - muteWidth / 2d;
        positions[muteIndex] = (positions[muteIndex].Id, ClampBottomBarLayoutCenter("mute", muteCenter, width));
    }

    /// <summary>
    /// For the primary classic preset, rebuilds the transport row outward from play: rewind then
    /// previous on the left, forward then next on the right, each one spacing apart. Example: play
    /// center 300, play width 48, rewind width 32, spacing 6 gives a rewind center of 300 - 24 - 6
    /// - 16 = 254.
    /// </summary>
    private void EnsurePrimaryClassicTransportVisualOrder(List<(string Id, double Center)> positions, BottomBarLayoutPresetData preset, double width)
    {
        if (!IsPrimaryClassicBottomBarPreset(preset))
        {
            return;
        }

        int playIndex = positions.FindIndex(item => string.Equals(item.Id, "play", StringComparison.OrdinalIgnoreCase));
        // Clamps and writes one item's center if it is present; absent ids are silently skipped,
        // so partial transport sets still work.
        void SetRelative(string id, double center)
        {
            int index = positions.FindIndex(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                positions[index] = (positions[index].Id, ClampBottomBarLayoutCenter(id, center, width));
            }
        }

        if (playIndex < 0)
        {
            return;
        }

        int spacing = Math.Clamp(preset.Spacing, 0, 24);
        double playCenter = positions[playIndex].Center;
        double playWidth = GetBottomBarLayoutElementWidth("play");
        double rewindWidth = GetBottomBarLayoutElementWidth("rewind");
        double forwardWidth = GetBottomBarLayoutElementWidth("forward");
        double previousWidth = GetBottomBarLayoutElementWidth("previous");
        double nextWidth = GetBottomBarLayoutElementWidth("next");
        double rewindCenter = playCenter - playWidth / 2d - spacing - rewindWidth / 2d;
        double forwardCenter = playCenter + playWidth / 2d + spacing + forwardWidth / 2d;

        SetRelative("rewind", rewindCenter);
        // Previous is chained off rewind's computed center rather than its clamped one, so spacing
        // stays consistent even if rewind was clamped at the edge.
        SetRelative("previous", rewindCenter - rewindWidth / 2d - spacing - previousWidth / 2d);
        SetRelative("forward", forwardCenter);
        SetRelative("next", forwardCenter + forwardWidth / 2d + spacing + nextWidth / 2d);
    }

    /// <summary>
    /// Main placement pass, called on canvas resize. Centers are in canvas pixels. Each adjustment
    /// mutates the same list in place, and overlap resolution runs last so it sees every earlier
    /// move.
    /// </summary>
    private void PositionBottomBarFreeLayout()
    {
        // The adaptive canvas arranges its own children, so manual Canvas.Left/Top positioning is
        // bypassed entirely.
        if (BottomBarFreeLayoutCanvas.UseAdaptiveLayout)
        {
            return;
        }
        if (_appliedBottomBarLayout == null ||
            BottomBarFreeLayoutCanvas.Visibility != Visibility.Visible ||
            BottomBarFreeLayoutCanvas.ActualWidth <= 0)
        {
            return;
        }

        // Layout is flushed before and after the title width change so the element widths read by
        // the center calculations reflect the new title size.
        BottomBarFreeLayoutCanvas.UpdateLayout();
        UpdateResponsiveBottomBarTitleWidth(_appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);
        BottomBarFreeLayoutCanvas.UpdateLayout();

        double height = Math.Max(1, BottomBarFreeLayoutCanvas.ActualHeight);
        bool hasSavedPositions = _appliedBottomBarLayout.HorizontalPositions.Count > 0;
        // Compacting only happens outside editing, so the editor never reflows items the user is
        // arranging.
        bool compactMissingItems = _autoCompactMissingBottomBarItems &&
                                   !IsBottomBarLayoutEditing &&
                                   HasHiddenBottomBarLayoutItems(_appliedBottomBarLayout);
        // Computed centers are used when nothing is saved or items must be compacted, but never
        // mid free-drag, where saved positions must stay authoritative so the dragged item does
        // not jump.
        List<(string Id, double Center)> positions = (!hasSavedPositions || compactMissingItems) &&
                                                     (!_bottomBarLayoutFreeDragMode || !_bottomBarLayoutDragActive || _bottomBarLayoutDragItem == null)
            ? compactMissingItems
                ? CalculateCompactedBottomBarCenters(_appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth)
                : CalculatePackedBottomBarCenters(_appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth)
            : EnumerateBottomBarLayoutIds(_appliedBottomBarLayout)
                .Where(id => _bottomBarLayoutElements.TryGetValue(id, out FrameworkElement? element) &&
                             element.Visibility == Visibility.Visible)
                .Select(id =>
                {
                    // Saved positions are fractions of the width; an id without one defaults to
                    // the middle. Example: 0.25 on an 800-pixel canvas gives 200 before clamping.
                    double center = _appliedBottomBarLayout.HorizontalPositions.TryGetValue(id, out double value)
                        ? value
                        : 0.5d;
                    return (id, ClampBottomBarLayoutCenter(id, center * BottomBarFreeLayoutCanvas.ActualWidth, BottomBarFreeLayoutCanvas.ActualWidth));
                })
                .ToList();

        RemoveEphemeralVolumeGap(positions, _appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);
        // While dragging in the editor the center-locked item is held where it is; otherwise it is
        // re-centered by the lock rule.
        if (IsBottomBarLayoutEditing && _bottomBarLayoutDragActive)
        {
            KeepCenterLockedBottomBarItemFixed(positions, _appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);
        }
        else
        {
            ApplyCenterLockedBottomBarItem(positions, _appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);
        }
        EnsurePrimaryClassicTransportVisualOrder(positions, _appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);
        ResolveRuntimeBottomBarOverlaps(positions, _appliedBottomBarLayout, BottomBarFreeLayoutCanvas.ActualWidth);

        foreach (var (id, center) in positions)
        {
            // Only move elements that actually have a backing FrameworkElement
            // — avoids adding phantom Canvas.Left properties for unknown IDs.
            if (!_bottomBarLayoutElements.TryGetValue(id, out FrameworkElement? element) ||
                !BottomBarFreeLayoutCanvas.Children.Contains(element))
            {
                continue;
            }

            // Left is clamped to keep the whole element inside the canvas. Example: center 20,
            // element width 60, canvas 800 gives clamp(-10, 0, 740) = 0.
            double left = Math.Max(0, BottomBarFreeLayoutCanvas.ActualWidth - element.ActualWidth);
            Canvas.SetLeft(element, Math.Clamp(center - element.ActualWidth / 2d, 0, left));
            // Each element is vertically centered and never placed above the top edge when it is
            // taller than the canvas.
            Canvas.SetTop(element, Math.Max(0, (height - element.ActualHeight) / 2d));
        }

        // Re-measure once to flush the new Canvas.Left/Top into ActualWidth /
        // ActualHeight before the guide bounds read them below.
        BottomBarFreeLayoutCanvas.UpdateLayout();
        // Item bounds are refreshed only after the final flush, because they are read from
        // translated live geometry.
        UpdateBottomBarLayoutItemBounds();
        QueueBottomBarGuidePositionUpdate();
    }

    private void BottomBarFreeLayoutCanvas_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        PositionBottomBarFreeLayout();
    }

    /// <summary>
    /// Scales the configured title width with the window, then fits it into the space the other
    /// visible items leave. The result is stored in _effectiveBottomBarTitleWidth even when no
    /// title is shown.
    /// </summary>
    private void UpdateResponsiveBottomBarTitleWidth(BottomBarLayoutPresetData preset, double width)
    {
        if (BottomBarFreeLayoutCanvas.UseAdaptiveLayout)
        {
            return;
        }
        width = Math.Max(1, width);
        // Configured widths outside 80 to 800 are pulled into that range before scaling.
        int configuredWidth = Math.Clamp(preset.TitleWidth, 80, 800);
        double sourceWidth = ControlsPanel.ActualWidth > 0
            ? ControlsPanel.ActualWidth
            : width;
        // The window reference width only ever grows: it records the widest width seen so far, so
        // shrinking the window scales relative to that high-water mark.
        if (sourceWidth > _bottomBarResponsiveWindowReferenceWidth)
        {
            _bottomBarResponsiveWindowReferenceWidth = sourceWidth;
        }

        double referenceWidth = Math.Max(BottomBarResponsiveReferenceWidth, _bottomBarResponsiveWindowReferenceWidth);
        double minimumWidth = Math.Min(BottomBarResponsiveMinimumWidth, referenceWidth * 0.50);
        // Keep the saved width proportional first. A separate absolute floor
        // makes smaller saved widths appear to shrink more slowly on narrow
        // windows; the curved largest-size floor still protects the default.
        double relativeSizeRatio = Math.Clamp((sourceWidth - minimumWidth) / (referenceWidth - minimumWidth), 0, 1);
        // The ratio maps into 0.5 to 1.0. At or below minimumWidth the title gets half its
        // configured width; at or above referenceWidth it gets the full width. Example: configured
        // 400 yields 200 to 400.
        double resizeRatio = 0.50 + 0.50 * Math.Pow(relativeSizeRatio, BottomBarTitleResizeCurve);
        double requestedWidth = configuredWidth * resizeRatio;
        _effectiveBottomBarTitleWidth = requestedWidth;
        // Without a title element or a title entry in the preset, only the requested width is
        // recorded and the host is left untouched.
        if (!_bottomBarLayoutElements.ContainsKey("title") ||
            !EnumerateBottomBarLayoutIds(preset).Any(id => string.Equals(id, "title", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var visibleIds = EnumerateBottomBarLayoutIds(preset)
            .Where(id => _bottomBarLayoutElements.TryGetValue(id, out FrameworkElement? element) &&
                         element.Visibility == Visibility.Visible)
            .ToArray();
        if (!visibleIds.Contains("title", StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        int spacing = Math.Clamp(preset.Spacing, 0, 24);
        // Available space is width minus every other visible item and one spacing per gap.
        // Example: width 1000, others 600, five items at spacing 8 gives 1000 - 600 - 32 = 368.
        double nonTitleWidth = visibleIds
            .Where(id => !string.Equals(id, "title", StringComparison.OrdinalIgnoreCase))
            .Sum(id => Math.Min(width, GetBottomBarLayoutElementWidth(id)));
        int boundaryCount = Math.Max(0, visibleIds.Length - 1);
        double availableTitleWidth = Math.Max(0, width - nonTitleWidth - spacing * boundaryCount);
        double effectiveMinimum = Math.Min(Math.Min(BottomBarTitleMinimumWidth, requestedWidth), availableTitleWidth);
        // Because effectiveMinimum never exceeds either the requested or the available width, this
        // resolves to the smaller of the two. In the example it resolves to 368, and to 0 when
        // nothing is left.
        double effectiveWidth = Math.Clamp(Math.Min(requestedWidth, availableTitleWidth), effectiveMinimum, Math.Max(effectiveMinimum, requestedWidth));
        _effectiveBottomBarTitleWidth = effectiveWidth;
        NowPlayingTitleHost.Width = effectiveWidth;
    }

    /// <summary>
    /// Picks the width of whichever bottom-bar surface is actually on screen before resizing the
    /// title.
    /// </summary>
    private void UpdateResponsiveBottomBarTitleWidthForCurrentLayout()
    {
        if (_appliedBottomBarLayout == null)
        {
            return;
        }

        // Prefer the actual output area of the layout currently on screen.
        // ADAPTIVE is horizontally stretched, while AUTOMATIC uses a
        // general-purpose custom grid; neither should be measured through the
        // classic transport ControlsPanel.
        double width = BottomBarFreeLayoutCanvas.Visibility == Visibility.Visible &&
                       BottomBarFreeLayoutCanvas.ActualWidth > 0
            ? BottomBarFreeLayoutCanvas.ActualWidth
            : BottomBarCustomLayoutGrid.ActualWidth > 0
                ? BottomBarCustomLayoutGrid.ActualWidth
                : ControlsPanel.ActualWidth;
        if (width <= 0)
        {
            return;
        }

        UpdateResponsiveBottomBarTitleWidth(_appliedBottomBarLayout, width);
    }

    private void ApplyBottomBarLayoutGuideSettings(BottomBarLayoutPresetData preset)
    {
        // The offset is limited to -34..18, so the line's top margin stays within 0..52. The same
        // offset shifts both layout translate transforms, keeping content aligned with the
        // divider.
        int offset = Math.Clamp(preset.CenterBarOffset, -34, 18);
        // The visible center guide is a thin horizontal separator line. VerticalOffset
        // moves it like a divider controller: 0 = default divider alignment point,
        // positive = lower, negative = upper.
        BottomBarLayoutCenterLine.Height = 2;
        BottomBarLayoutCenterLine.Margin = new Thickness(0, 34 + offset, 0, 0);
        // Hidden rather than Collapsed keeps the guides' layout space reserved when they are
        // turned off.
        BottomBarLayoutCenterLine.Visibility = preset.HideHorizontalCenterGuide ? Visibility.Hidden : Visibility.Visible;
        BottomBarLayoutVerticalGuides.Visibility = preset.HideVerticalGuides ? Visibility.Hidden : Visibility.Visible;
        DefaultBottomBarLayoutTranslateTransform.Y = offset;
        BottomBarCustomLayoutTranslateTransform.Y = offset;
        QueueBottomBarGuidePositionUpdate();
    }

    /// <summary>
    /// Coalesces guide updates: the flag stays set until the Render-priority callback runs, so
    /// repeated calls within one layout burst schedule a single update.
    /// </summary>
    private void QueueBottomBarGuidePositionUpdate()
    {
        if (!_bottomBarLayoutPreviewActive || _bottomBarGuidePositionUpdateQueued)
        {
            return;
        }

        _bottomBarGuidePositionUpdateQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before updating so work triggered during the update can queue a
            // fresh pass.
            _bottomBarGuidePositionUpdateQueued = false;
            UpdateBottomBarGuidePosition();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Places the center line at the vertical midpoint of the custom grid as seen in the overlay's
    /// coordinates, then refreshes item bounds.
    /// </summary>
    private void UpdateBottomBarGuidePosition()
    {
        if (!_bottomBarLayoutPreviewActive ||
            BottomBarLayoutGuideOverlay.Visibility != Visibility.Visible ||
            BottomBarCustomLayoutGrid.Visibility != Visibility.Visible ||
            BottomBarCustomLayoutGrid.ActualHeight <= 0)
        {
            return;
        }

        try
        {
            double top = BottomBarCustomLayoutGrid.TranslatePoint(new Point(0, 0), BottomBarLayoutGuideOverlay).Y;
            double bottom = BottomBarCustomLayoutGrid.TranslatePoint(new Point(0, BottomBarCustomLayoutGrid.ActualHeight), BottomBarLayoutGuideOverlay).Y;
            // Example: grid top 10 and bottom 70 in overlay space give center 40; with a 2-pixel
            // line the top margin becomes 39.
            double center = (top + bottom) / 2;

            // The line is anchored from its drag handle, so translate the
            // grid's measured boundary coordinates in the preview overlay back
            // to the equivalent padded-window Margin coordinates. This keeps
            // the visible divider on those shared boundaries instead of adding
            // a second, padding-sized Top offset.
            double lineHeight = BottomBarLayoutCenterLine.ActualHeight > 0
                ? BottomBarLayoutCenterLine.ActualHeight
                : 2;
            BottomBarLayoutCenterLine.Margin = new Thickness(0, Math.Max(0, center - lineHeight / 2), 0, 0);
            UpdateBottomBarLayoutItemBounds();
        }
        catch (InvalidOperationException)
        {
            // Ignore transient layout transitions; the next queued layout pass updates the guide.
        }
    }

    /// <summary>
    /// Draws one translucent, non-hit-testable Border per visible item in the preview overlay.
    /// Borders are cached per id and reused, and those for items no longer visible are removed.
    /// </summary>
    private void UpdateBottomBarLayoutItemBounds()
    {
        if (!_bottomBarLayoutPreviewActive)
        {
            return;
        }

        HashSet<string> visibleIds = new(StringComparer.OrdinalIgnoreCase);
        // Falls back from the applied layout to the editor draft and then to a compact default, so
        // bounds can be drawn before any layout is applied.
        BottomBarLayoutPresetData? layout = _appliedBottomBarLayout ?? _bottomBarLayoutEditorDraft ?? CreateCompactBottomBarLayout();
        foreach (string id in EnumerateBottomBarLayoutIds(layout))
        {
            if (!_bottomBarLayoutElements.TryGetValue(id, out FrameworkElement? element) ||
                !element.IsVisible ||
                element.ActualWidth <= 0 ||
                element.ActualHeight <= 0)
            {
                continue;
            }

            try
            {
                // Keep translucent item rectangles in the preview overlay itself.
                // Putting them over the controls/content grid obscured the actual
                // controls while editing the layout. They are derived from the live
                // layout geometry and remain screenshot-test compatible.
                Point topLeft = element.TranslatePoint(new Point(0, 0), BottomBarLayoutItemBoundsCanvas);
                Point bottomRight = element.TranslatePoint(new Point(element.ActualWidth, element.ActualHeight), BottomBarLayoutItemBoundsCanvas);
                // Min and Abs keep the rectangle valid even if a transform flips the corner order.
                double left = Math.Min(topLeft.X, bottomRight.X);
                double top = Math.Min(topLeft.Y, bottomRight.Y);
                double width = Math.Abs(bottomRight.X - topLeft.X);
                double height = Math.Abs(bottomRight.Y - topLeft.Y);
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                visibleIds.Add(id);
                // Borders are created once per id and restyled afterward, so selection changes do
                // not rebuild the overlay.
                if (!_bottomBarLayoutItemBounds.TryGetValue(id, out Border? bounds))
                {
                    bounds = new Border
                    {
                        BorderBrush = BottomBarLayoutNormalBorderBrush,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Background = BottomBarLayoutNormalFillBrush,
                        IsHitTestVisible = false,
                        SnapsToDevicePixels = true
                    };
                    _bottomBarLayoutItemBounds[id] = bounds;
                    BottomBarLayoutItemBoundsCanvas.Children.Add(bounds);
                }

                // Selected items get a thicker border and the selected brushes; everything else
                // reverts to the normal style on each pass.
                bool selected = _bottomBarLayoutSelectedItemIds.Contains(id);
                bounds.BorderBrush = selected ? BottomBarLayoutSelectedBorderBrush : BottomBarLayoutNormalBorderBrush;
                bounds.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
                bounds.Background = selected ? BottomBarLayoutSelectedFillBrush : BottomBarLayoutNormalFillBrush;
                bounds.Width = width;
                bounds.Height = height;
                Canvas.SetLeft(bounds, left);
                Canvas.SetTop(bounds, top);
            }
            catch (InvalidOperationException)
            {
                // The next layout pass will create the bounded rect.
            }
        }

        // The keys are copied first because entries are removed from the same dictionary inside
        // the loop. An item whose translation failed was never marked visible, so its border is
        // dropped here too.
        foreach (string staleId in _bottomBarLayoutItemBounds.Keys.Where(id => !visibleIds.Contains(id)).ToArray())
        {
            BottomBarLayoutItemBoundsCanvas.Children.Remove(_bottomBarLayoutItemBounds[staleId]);
            _bottomBarLayoutItemBounds.Remove(staleId);
        }
    }

    /// <summary>
    /// Trims and upper-cases the country, and returns it only if it is one of the seven supported
    /// codes; null, blank or unknown input becomes "US". Example: " fr " returns "FR".
    /// </summary>
    private static string NormalizeCertificationCountry(string? country)
    {
        string value = country?.Trim().ToUpperInvariant() ?? string.Empty;
        return value.Length == 2 && value is "US" or "CA" or "FR" or "GB" or "ES" or "DE" or "JP"
            ? value
            : "US";
    }

    /// <summary>
    /// Fallback chain: a user-edited rating, then the preferred country, then the fixed country
    /// order, then the alphabetically first non-blank entry, and finally the metadata's own
    /// ContentRating.
    /// </summary>
    private string ResolvePreferredContentRating(TmdbMediaMetadata? metadata)
    {
        if (metadata == null)
        {
            return string.Empty;
        }

        // A user-edited rating wins over every certification entry, provided it is not blank.
        if ((metadata.UserEditedFields & TmdbMediaEditedFields.ContentRating) != 0 &&
            !string.IsNullOrWhiteSpace(metadata.ContentRating))
        {
            return metadata.ContentRating.Trim();
        }

        var ratings = metadata.CertificationRatingsByCountry;
        string selectedCountry = NormalizeCertificationCountry(_preferredCertificationCountry);
        // A missing country yields a null Value, which the blank check treats the same as an empty
        // rating.
        string selected = ratings
            .FirstOrDefault(pair => string.Equals(pair.Key, selectedCountry, StringComparison.OrdinalIgnoreCase)).Value;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return selected.Trim();
        }

        // Example: preferred DE, with US blank, CA absent and GB "15": DE fails, US is blank, CA
        // is missing, so GB's "15" is returned.
        foreach (string country in new[] { "US", "CA", "GB", "FR", "ES", "DE", "JP" })
        {
            // The preferred country was already tried, so it is skipped here.
            if (string.Equals(country, selectedCountry, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string fallback = ratings.FirstOrDefault(pair => string.Equals(pair.Key, country, StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }
        }

        string firstAvailable = ratings
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Value)
            .FirstOrDefault() ?? string.Empty;
        return string.IsNullOrWhiteSpace(firstAvailable)
            ? metadata.ContentRating?.Trim() ?? string.Empty
            : firstAvailable.Trim();
    }

    /// <summary>
    /// Applies the show/hide toggles to the library detail page. Every control is null-checked so
    /// this can run before the page's controls exist.
    /// </summary>
    private void ApplyLibraryDetailVisibilitySettings(bool rebuildAdditionalMedia = false)
    {
        if (LibraryDetailTrailerButton != null)
        {
            LibraryDetailTrailerButton.Visibility = _showMediaTrailer &&
                                                    !string.IsNullOrWhiteSpace(_libraryDetailMetadata?.TrailerUrl)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // The rating badge and its tooltip are hidden together whenever no rating resolves.
        string displayedContentRating = ResolvePreferredContentRating(_libraryDetailMetadata);
        if (LibraryDetailPegiText != null)
        {
            LibraryDetailPegiText.Text = displayedContentRating;
        }

        if (LibraryDetailRatingBorder != null)
        {
            LibraryDetailRatingBorder.Visibility = string.IsNullOrWhiteSpace(displayedContentRating)
                ? Visibility.Collapsed
                : Visibility.Visible;
            LibraryDetailRatingBorder.ToolTip = string.IsNullOrWhiteSpace(displayedContentRating)
                ? null
                : GetContentRatingToolTip(displayedContentRating);
        }

        if (LibraryDetailOwnedActorMediaPanel != null)
        {
            foreach (FrameworkElement section in LibraryDetailOwnedActorMediaPanel.Children.OfType<FrameworkElement>())
            {
                // Sections are matched by Tag; untagged sections or unknown tags always stay
                // visible.
                bool sectionVisible = section.Tag as string switch
                {
                    "related" => _showRelatedMedia,
                    "other" => _showOtherMedia,
                    "genre" => _showOtherMediaSameGenre,
                    _ => true
                };
                section.Visibility = sectionVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            bool hasActorMediaContent = LibraryDetailOwnedActorMediaPanel.Children
                .OfType<FrameworkElement>()
                .Any(section => section.Visibility == Visibility.Visible);
            // The 30-pixel top margin separates this panel from the cast row above it, and applies
            // only when cast is enabled on the detail page.
            LibraryDetailOwnedActorMediaPanel.Margin = new Thickness(0, _showMediaCast && !_librarySeriesEpisodesPageVisible ? 30 : 0, 0, 0);
            LibraryDetailOwnedActorMediaPanel.Visibility = hasActorMediaContent && !_librarySeriesEpisodesPageVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Cast counts as present if the metadata lists members or the panel already holds built
        // items.
        bool hasCastMembers = _libraryDetailMetadata?.Cast is { Count: > 0 } ||
                              (LibraryDetailCastItemsPanel?.Children.Count ?? 0) > 0;
        bool showCastSection = _showMediaCast && hasCastMembers && !_librarySeriesEpisodesPageVisible;
        if (LibraryDetailCastHeading != null)
        {
            LibraryDetailCastHeading.Visibility = showCastSection ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibraryDetailCastScrollViewer != null)
        {
            LibraryDetailCastScrollViewer.Visibility = showCastSection ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibraryDetailCastItemsPanel != null)
        {
            LibraryDetailCastItemsPanel.Visibility = showCastSection ? Visibility.Visible : Visibility.Collapsed;
        }

        if (LibraryDetailCastSection != null)
        {
            // The outer cast section also stays visible when only the related-media panel is
            // shown, because that panel's visibility depends on it.
            LibraryDetailCastSection.Visibility = showCastSection ||
                                                  (!_librarySeriesEpisodesPageVisible &&
                                                   LibraryDetailOwnedActorMediaPanel?.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // The episodes page has its own cast controls, shown under the same toggle only while that
        // page is visible.
        bool showEpisodesPageCastSection = _showMediaCast && hasCastMembers && _librarySeriesEpisodesPageVisible;
        if (LibrarySeriesEpisodesCastHeading != null)
        {
            LibrarySeriesEpisodesCastHeading.Visibility = showEpisodesPageCastSection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (LibrarySeriesEpisodesCastScrollViewer != null)
        {
            LibrarySeriesEpisodesCastScrollViewer.Visibility = showEpisodesPageCastSection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (LibrarySeriesEpisodesCastItemsPanel != null)
        {
            LibrarySeriesEpisodesCastItemsPanel.Visibility = showEpisodesPageCastSection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (LibrarySeriesEpisodesCastSection != null)
        {
            LibrarySeriesEpisodesCastSection.Visibility = showEpisodesPageCastSection
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (rebuildAdditionalMedia &&
            _libraryDetailMetadata != null &&
            !string.IsNullOrWhiteSpace(_libraryDetailMediaPath) &&
            !_librarySeriesEpisodesPageVisible)
        {
            // The path is captured now so the deferred callback can tell whether the user has
            // moved to another item since scheduling.
            string detailPath = _libraryDetailMediaPath;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                // The rebuild is dropped if the window is closing, a different item is showing, or
                // the details panel is no longer visible.
                if (!_isClosing &&
                    string.Equals(_libraryDetailMediaPath, detailPath, StringComparison.OrdinalIgnoreCase) &&
                    LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
                {
                    ScheduleLibraryDetailSecondarySections(detailPath);
                }
            });
        }
    }
}
