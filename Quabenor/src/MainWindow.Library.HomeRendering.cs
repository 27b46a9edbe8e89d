/*
 * Renders the library home screen from snapshot sections into WPF panels, reusing section views,
 * cards and loaded poster images from the previous render wherever they still match.
 * RenderLibraryHomeSections filters each section's entries against the known libraries and hidden
 * media. It then builds or reuses one section view per key and gives each card a fingerprint that
 * includes the card layout and the watch state. Finally it reorders the live panel children in
 * place through ReconcileLibraryHomeChildren. Several fields persist between renders: the
 * rendered-section map, the stored snapshot copy, the selectable media list in display order, and
 * the counters behind the trace events. The remaining helpers find and move poster brushes inside
 * cards, deep-copy snapshots, and compare two snapshots entry by entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rejects or defers renders that cannot be shown correctly yet, then rebuilds only what
        /// changed. A card is reused when its fingerprint matches, patched in place when
        /// watchStateOnly allows it, and rebuilt otherwise. The resulting section and card maps
        /// replace the previous ones.
        /// </summary>
        private void RenderLibraryHomeSections(
            IReadOnlyCollection<LibraryHomeSnapshotSection> sections,
            bool watchStateOnly = false)
        {
            // Nothing can be rendered without the host panel, so the method returns before
            // touching any stored state.
            if (LibraryHomeSectionsPanel == null)
            {
                return;
            }

            // An empty snapshot is not trusted while the library may still hold media. The
            // previous render stays on screen and a reload is queued instead of showing an empty
            // home.
            if (sections.Count == 0 && ShouldVerifyLibraryHomeEmptyState())
            {
                UiPerformanceTrace.Event("HOME_INVALID_EMPTY_STATE", "render_rejected=empty_with_known_or_unverified_library");
                QueueLibraryHomeReload("empty_render_rejected");
                return;
            }
            // The clone is stored before the layout check below. A deferred render therefore still
            // records these sections as the latest ones. Sections, entries and card states are new
            // objects, so later changes to the caller's snapshot do not reach these fields.
            LibraryHomeSnapshotSection[] mobileSections =
                CloneLibraryHomeSnapshotSections(sections);
            _libraryHomeLastRenderedSections = mobileSections;
            _mobileHomeSections = mobileSections;
            _mobileHomePhoneProgressDirty = false;

            // Cards are never built at an unresolved width. A non-empty render sets the pending
            // flag, reports the home as having sections so no empty message appears, and queues a
            // resize pass. The trace event fires only on the first deferral, because the flag is
            // checked before it is set.
            bool resolvedCardLayout =
                TryGetLibraryHomeViewportWidth(out double sectionsViewportWidth);
            if (sections.Count > 0 && !resolvedCardLayout)
            {
                if (!_libraryHomeCardLayoutPending)
                {
                    UiPerformanceTrace.Event(
                        "HOME_CARD_LAYOUT_DEFERRED",
                        $"columns={_libraryGridColumns} viewport={sectionsViewportWidth:0.##} " +
                        $"host_width={LibraryHomeSectionsScrollViewer?.ActualWidth:0.##}");
                }

                _libraryHomeCardLayoutPending = true;
                UpdateLibraryHomeEmptyState(hasSections: true);
                QueueLibraryHomeCardResize("home_initial_measure");
                return;
            }

            _libraryHomeCardLayoutPending = false;
            // The selectable list is rebuilt from scratch below in display order, across all
            // rendered sections.
            _libraryHomeSelectableMediaInDisplayOrder.Clear();
            string currentCardLayoutKey =
                GetLibraryHomeCardLayoutKey(sectionsViewportWidth);
            // Live library objects are keyed case-insensitively. Keys must be unique ignoring
            // case, because ToDictionary throws on a duplicate key.
            var libraries = _mediaLibraries.ToDictionary(
                GetLibraryHomeKey,
                StringComparer.OrdinalIgnoreCase);
            var renderedSectionsByKey =
                new Dictionary<string, LibraryHomeRenderedSection>(
                    StringComparer.OrdinalIgnoreCase);
            var orderedPanels = new List<StackPanel>();
            int preservedImageCount = 0;
            int clearedImageCount = 0;
            foreach (LibraryHomeSnapshotSection section in sections)
            {
                // Entries whose library is no longer known are dropped before the hidden check, so
                // libraries[...] cannot miss. The SelectionKind string is parsed back to the enum,
                // and a null or unrecognised value falls back to Media.
                LibraryHomeMediaEntry[] entries = section.Entries
                    .Where(entry => libraries.ContainsKey(entry.LibraryKey))
                    .Where(entry => !IsMediaHidden(
                        entry.Path,
                        libraries[entry.LibraryKey],
                        entry.Metadata))
                    .Select(entry => new LibraryHomeMediaEntry(
                        libraries[entry.LibraryKey],
                        entry.Path,
                        entry.Metadata,
                        entry.ActivityUtc,
                        entry.SourcePath,
                        Enum.TryParse<LibrarySelectionKind>(
                            entry.SelectionKind,
                            out LibrarySelectionKind selectionKind)
                                ? selectionKind
                                : LibrarySelectionKind.Media,
                        entry.SeriesTmdbId,
                        entry.SeasonNumber,
                        entry.CardState))
                    .ToArray();

                // This placeholder panel is rebuilt on every render and is never added to
                // renderedSectionsByKey, so no cached view exists for an empty playlist section.
                if (entries.Length == 0 && section.Id == nameof(HomeSectionId.Playlist))
                {
                    // The playlist section is only meaningful when a concrete
                    // saved playlist is selected. A missing selection must not
                    // disappear, otherwise the interface looks empty instead of
                    // letting the user fix the setting.
                    var playlistPanel = new StackPanel
                    {
                        Margin = new Thickness(0, 0, 0, 24)
                    };
                    playlistPanel.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.Get(section.Title),
                        Foreground = ThemeService.Brush("IconAccentBrush"),
                        FontSize = 15,
                        FontWeight = FontWeights.SemiBold
                    });
                    playlistPanel.Children.Add(new TextBlock
                    {
                        Text = LocalizationService.Get(
                            "Aucune playlist valide sélectionnée. Configurez cette section dans Paramètres → Interface → Accueil."),
                        Foreground = ThemeService.Brush("TextPrimaryShade012"),
                        Margin = new Thickness(0, 7, 0, 0)
                    });
                    orderedPanels.Add(playlistPanel);
                    continue;
                }

                // Other empty sections are skipped. Because they are left out of
                // renderedSectionsByKey, their cached views are discarded when the map is replaced
                // at the end.
                if (entries.Length == 0)
                {
                    continue;
                }

                // A blank Id falls back to a key derived from the title and the filtered entries.
                string sectionKey = string.IsNullOrWhiteSpace(section.Id)
                    ? GetLibraryHomeSectionKey(section.Title, entries)
                    : section.Id;
                string? rawSizePreference = _homeSections
                    .FirstOrDefault(item => item.Id == section.Id)?.CardSize;
                // The per-section size preference shifts the column count relative to the grid
                // setting. For example, with 6 grid columns, "Petite" gives 8 cards per row and
                // "Grande" gives 4, which changes the card dimensions computed next.
                int rowColumns = rawSizePreference switch
                {
                    "Petite" => _libraryGridColumns + 2,
                    "Grande" => _libraryGridColumns - 2,
                    _ => _libraryGridColumns
                };
                (double width, double height) cardDimensions =
                    GetLibraryHomeCardDimensions(
                        rowColumns,
                        sectionsViewportWidth);
                // Reusing the view by key keeps the section's existing cards and scroll viewer
                // across refreshes.
                bool isExistingSection = _libraryHomeRenderedSections.TryGetValue(
                    sectionKey,
                    out LibraryHomeRenderedSection? rendered);
                LibraryHomeRenderedSection view = isExistingSection
                    ? rendered!
                    : CreateLibraryHomeSection();
                view.Heading.Text = LocalizationService.Get(section.Title);

                // Random is a session-scoped curation action. It changes only
                // the card order while preserving the stable library key.
                if (section.Id == nameof(HomeSectionId.Random) &&
                    view.Panel.Children.Count == 2)
                {
                    // The button is added only while the panel holds exactly two children. Once it
                    // is inserted at index 1 that count changes, so later renders of the same view
                    // skip this block and no second button is added.
                    var renewButton = new Button
                    {
                        Content = LocalizationService.Get("Nouvelle sélection"),
                        Foreground = ThemeService.Brush("IconAccentBrush"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    renewButton.Click += (_, _) =>
                    {
                        // A new seed followed by a queued refresh is how a fresh random selection
                        // is requested. Nothing is changed directly here.
                        _homeRandomSeed = Random.Shared.Next();
                        QueueLibraryHomeSectionsRefresh(
                            true,
                            "home_random_renew");
                    };
                    view.Panel.Children.Insert(1, renewButton);
                }

                var renderedCardsByKey =
                    new Dictionary<string, LibraryHomeRenderedCard>(
                        StringComparer.OrdinalIgnoreCase);
                var orderedCards = new List<Button>(entries.Length);
                foreach (LibraryHomeMediaEntry entry in entries)
                {
                    // Cards are tracked per section by this key, so a media item shown in two
                    // sections gets a separate card in each.
                    string entryKey = GetLibraryHomeEntryKey(entry);
                    // The precomputed RenderFingerprint from the first snapshot entry with the
                    // same library key and path (ignoring case) is preferred. If that entry has a
                    // blank fingerprint, one is computed from the resolved entry.
                    string fingerprint =
                        string.IsNullOrWhiteSpace(
                            section.Entries.FirstOrDefault(candidate =>
                                string.Equals(
                                    candidate.LibraryKey,
                                    GetLibraryHomeKey(entry.Library),
                                    StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(
                                    candidate.Path,
                                    entry.Path,
                                    StringComparison.OrdinalIgnoreCase))?.RenderFingerprint)
                            ? GetLibraryHomeEntryFingerprint(entry)
                            : section.Entries.First(candidate =>
                                    string.Equals(
                                        candidate.LibraryKey,
                                        GetLibraryHomeKey(entry.Library),
                                        StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(
                                        candidate.Path,
                                        entry.Path,
                                        StringComparison.OrdinalIgnoreCase)).RenderFingerprint;
                    // The layout key, row column count and card state are appended, so a width
                    // change, a size preference change or new watch progress each forces a
                    // rebuild. For example, "f|home-card:K|8|none" differs from
                    // "f|home-card:K|6|none" after switching to "Grande".
                    fingerprint =
                        $"{fingerprint}|home-card:{currentCardLayoutKey}|{rowColumns}|" +
                        $"{GetLibraryHomeCardStateFingerprint(entry.CardState)}";
                    Button card;
                    bool hasRenderedCard =
                        view.RenderedCards.TryGetValue(entryKey, out LibraryHomeRenderedCard? renderedCard);
                    // Three paths, in order. An identical fingerprint reuses the button. In a
                    // watch-state-only pass, the existing button is patched in place if
                    // TryUpdateLibraryHomeWatchCard accepts it. Otherwise a new card is built.
                    if (hasRenderedCard && renderedCard!.Fingerprint == fingerprint)
                    {
                        card = renderedCard.Button;
                    }
                    else if (watchStateOnly &&
                        hasRenderedCard &&
                        renderedCard is not null &&
                        TryUpdateLibraryHomeWatchCard(renderedCard.Button, entry))
                    {
                        card = renderedCard.Button;
                    }
                    else
                    {
                        card = CreateLibraryHomeMediaCard(
                            entry,
                            rowColumns,
                            cardDimensions);
                        // A rebuilt card takes over the poster brush already loaded on the
                        // previous button, avoiding a visible reload. The counters feed the trace
                        // events at the end.
                        if (hasRenderedCard &&
                            renderedCard is not null &&
                            HasLoadedLibraryPosterImage(renderedCard.Button))
                        {
                            if (TryPreserveLibraryPosterImage(renderedCard.Button, card))
                            {
                                preservedImageCount++;
                            }
                            else
                            {
                                clearedImageCount++;
                            }
                        }
                    }
                    // If two entries share a key, the later one owns the map slot, while both
                    // buttons stay in orderedCards.
                    renderedCardsByKey[entryKey] = new LibraryHomeRenderedCard(fingerprint, card);
                    orderedCards.Add(card);
                    // Media is matched by the same library object and path ignoring case. An item
                    // shown in several sections is therefore listed once, at its first position on
                    // the page.
                    if (!_libraryHomeSelectableMediaInDisplayOrder.Any(selected =>
                            ReferenceEquals(selected.Library, entry.Library) &&
                            string.Equals(
                                selected.Path,
                                entry.Path,
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        _libraryHomeSelectableMediaInDisplayOrder.Add(new LibrarySelectionEntry(
                            entry.Path,
                            entry.Library,
                            entry.Metadata));
                    }
                }

                // Children are compared by reference, and reconciliation runs only when the count
                // or order differs. The horizontal offset is saved and restored around it so that
                // reordering cards does not move the row's scroll position.
                if (view.Cards.Children.Count != orderedCards.Count ||
                    view.Cards.Children.Cast<UIElement>()
                        .Where((child, index) => !ReferenceEquals(child, orderedCards[index]))
                        .Any())
                {
                    double horizontalOffset =
                        view.ScrollViewer.HorizontalOffset;
                    ReconcileLibraryHomeChildren(view.Cards, orderedCards);
                    view.ScrollViewer.ScrollToHorizontalOffset(
                        horizontalOffset);
                }

                // Replace the tracking map wholesale so stale or duplicated
                // cards from a previous snapshot cannot be patched later.
                view.RenderedCards.Clear();
                foreach (KeyValuePair<string, LibraryHomeRenderedCard> cardEntry in
                    renderedCardsByKey)
                {
                    view.RenderedCards[cardEntry.Key] = cardEntry.Value;
                }

                // Rows with five or more cards always show the scrollbar; shorter rows show it
                // only when needed.
                view.ScrollViewer.HorizontalScrollBarVisibility =
                    entries.Length >= 5
                        ? ScrollBarVisibility.Visible
                        : ScrollBarVisibility.Auto;

                renderedSectionsByKey[sectionKey] = view;
                orderedPanels.Add(view.Panel);
            }

            // The same reference comparison applies at section level, so an unchanged page causes
            // no changes to the panel's children.
            if (LibraryHomeSectionsPanel.Children.Count != orderedPanels.Count ||
                LibraryHomeSectionsPanel.Children.Cast<UIElement>()
                    .Where((child, index) => !ReferenceEquals(child, orderedPanels[index]))
                    .Any())
            {
                ReconcileLibraryHomeChildren(LibraryHomeSectionsPanel, orderedPanels);
            }

            // Replacing the map wholesale drops views for sections that were empty or missing this
            // time, so they cannot be reused later.
            _libraryHomeRenderedSections.Clear();
            foreach (KeyValuePair<string, LibraryHomeRenderedSection> entry in
                renderedSectionsByKey)
            {
                _libraryHomeRenderedSections[entry.Key] = entry.Value;
            }

            TraceLibraryHomeCardLayout(
                sectionsViewportWidth,
                currentCardLayoutKey);
            // The layout key is recorded only after a full render, never on the deferred path
            // above.
            _libraryHomeAppliedCardLayout = currentCardLayoutKey;
            UpdateLibraryHomeEmptyState(hasSections: orderedPanels.Count > 0);
            if (preservedImageCount > 0)
            {
                UiPerformanceTrace.Event(
                    "HOME_IMAGES_PRESERVED",
                    $"count={preservedImageCount}");
            }
            if (clearedImageCount > 0)
            {
                UiPerformanceTrace.Event(
                    "HOME_IMAGES_CLEARED",
                    $"count={clearedImageCount} reason=replacement_without_transferable_image");
            }
            // The first non-empty render resets the valid-state counter to 1, and each later
            // non-empty render increments it. The media and card counts sum the raw snapshot
            // entries, including any filtered out above. For example, sections of 3 and 4 entries
            // report media=7 even if some were hidden.
            if (orderedPanels.Count > 0 && !_libraryHomeFirstRenderReported)
            {
                _libraryHomeFirstRenderReported = true;
                // The activation generation is captured so the idle callback can tell whether the
                // home was reactivated in the meantime.
                int generation = _libraryHomeActivationGeneration;
                int mediaCount = sections.Sum(section => section.Entries.Count);
                UiPerformanceTrace.Event(
                    "HOME_FIRST_RENDER",
                    $"sections={orderedPanels.Count} media={mediaCount}");
                _libraryHomeValidStateCount = 1;
                UiPerformanceTrace.Event(
                    "HOME_FIRST_VALID_STATE",
                    $"sections={orderedPanels.Count} cards={mediaCount} " +
                    $"images={CountLibraryHomeImagePaths(sections)}");
                // Qualify only after the rendered visual tree has had a layout
                // opportunity. This keeps invalid startup transients invisible
                // while proving that a non-empty home appeared.
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        // HOME_READY is skipped if the window is closing, a newer activation
                        // happened, the home is no longer visible, playlists are showing, or a
                        // library is selected.
                        if (_isClosing ||
                            generation != _libraryHomeActivationGeneration ||
                            !_isLibraryHomeVisible ||
                            _isLibraryPlaylistsVisible ||
                            _selectedMediaLibrary is not null)
                        {
                            return;
                        }
                        UiPerformanceTrace.Event("HOME_READY", $"sections={orderedPanels.Count} media={mediaCount}");
                    }));
            }
            else if (orderedPanels.Count > 0)
            {
                _libraryHomeValidStateCount++;
                UiPerformanceTrace.Event(
                    "HOME_SECOND_VALID_STATE",
                    $"version={_libraryHomeValidStateCount} " +
                    $"sections={orderedPanels.Count} " +
                    $"cards={sections.Sum(section => section.Entries.Count)} " +
                    $"images={CountLibraryHomeImagePaths(sections)}");
            }
        }

        /// <summary>
        /// Reorders a panel to match orderedChildren while reusing the existing elements.
        /// Unexpected children are removed first, walking backwards so indices stay valid. Each
        /// expected child is then moved or inserted at its position. For example, [A,B,C] with
        /// target [C,A] becomes [A,C] after B is removed, then [C,A] after C moves.
        /// </summary>
        private static void ReconcileLibraryHomeChildren<T>(
            Panel panel,
            IReadOnlyList<T> orderedChildren)
            where T : UIElement
        {
            var expected = new HashSet<UIElement>(orderedChildren.Cast<UIElement>());
            for (int i = panel.Children.Count - 1; i >= 0; i--)
            {
                if (!expected.Contains(panel.Children[i]))
                {
                    panel.Children.RemoveAt(i);
                }
            }
            for (int i = 0; i < orderedChildren.Count; i++)
            {
                T child = orderedChildren[i];
                int currentIndex = panel.Children.IndexOf(child);
                if (currentIndex != i)
                {
                    // An element already in the collection is removed before being inserted at the
                    // new index, because a WPF element can have only one parent.
                    if (currentIndex >= 0)
                    {
                        panel.Children.RemoveAt(currentIndex);
                    }
                    panel.Children.Insert(i, child);
                }
            }
        }

        /// <summary>
        /// A loaded poster is recognised by the image host's Background being an ImageBrush. A card
        /// without a host, or with any other background, counts as not loaded.
        /// </summary>
        private static bool HasLoadedLibraryPosterImage(Button card)
        {
            Border? host = FindLibraryPosterImageHost(card);
            return host?.Background is ImageBrush;
        }

        /// <summary>
        /// Assigns the previous host's ImageBrush instance to the replacement host; the brush
        /// itself is not copied. Returns false when the previous card has no loaded brush or the
        /// new card has no host.
        /// </summary>
        private static bool TryPreserveLibraryPosterImage(
            Button previous,
            Button replacement)
        {
            Border? previousHost = FindLibraryPosterImageHost(previous);
            Border? replacementHost = FindLibraryPosterImageHost(replacement);
            if (previousHost?.Background is not ImageBrush image || replacementHost is null)
            {
                return false;
            }
            replacementHost.Background = image;
            return true;
        }

        /// <summary>
        /// Depth-first search through content only. A Border whose Uid matches is returned
        /// immediately. Panel children are searched in order and the first hit wins. A Border's
        /// Child or a ContentControl's Content is followed. Any other element ends the search with
        /// null.
        /// </summary>
        private static Border? FindLibraryPosterImageHost(DependencyObject? root)
        {
            if (root is Border border &&
                border.Uid == "LibraryPosterImageHost")
            {
                return border;
            }
            if (root is Panel panel)
            {
                return panel.Children.OfType<UIElement>()
                    .Select(FindLibraryPosterImageHost)
                    .FirstOrDefault(host => host is not null);
            }
            return root switch
            {
                Border child => FindLibraryPosterImageHost(child.Child),
                ContentControl control =>
                    FindLibraryPosterImageHost(control.Content as DependencyObject),
                _ => null
            };
        }

        /// <summary>
        /// Builds new section and entry lists, copying every snapshot field. Metadata goes through
        /// CreateLibraryHomeMetadataSnapshot and card states through CloneLibraryHomeCardState.
        /// </summary>
        private static LibraryHomeSnapshotSection[] CloneLibraryHomeSnapshotSections(
            IEnumerable<LibraryHomeSnapshotSection> sections) =>
            sections.Select(section => new LibraryHomeSnapshotSection
            {
                Id = section.Id,
                Title = section.Title,
                Entries = section.Entries.Select(entry => new LibraryHomeSnapshotEntry
                {
                    LibraryKey = entry.LibraryKey,
                    Path = entry.Path,
                    Metadata = CreateLibraryHomeMetadataSnapshot(entry.Metadata),
                    CardState = CloneLibraryHomeCardState(entry.CardState),
                    RenderFingerprint = entry.RenderFingerprint,
                    ActivityUtc = entry.ActivityUtc,
                    SourcePath = entry.SourcePath,
                    SelectionKind = entry.SelectionKind,
                    SeriesTmdbId = entry.SeriesTmdbId,
                    SeasonNumber = entry.SeasonNumber,
                    MediaLength = entry.MediaLength,
                    MediaLastWriteUtcTicks = entry.MediaLastWriteUtcTicks,
                    SourceLength = entry.SourceLength,
                    SourceLastWriteUtcTicks = entry.SourceLastWriteUtcTicks,
                    PosterLength = entry.PosterLength,
                    PosterLastWriteUtcTicks = entry.PosterLastWriteUtcTicks
                }).ToList()
            }).ToArray();

        /// <summary>
        /// Counts entries whose metadata has a non-blank local poster path. Entries with null
        /// metadata count as having no image.
        /// </summary>
        private static int CountLibraryHomeImagePaths(
            IEnumerable<LibraryHomeSnapshotSection> sections) =>
            sections.SelectMany(section => section.Entries)
                .Count(entry => !string.IsNullOrWhiteSpace(entry.Metadata?.PosterLocalPath));

        /// <summary>
        /// Order-sensitive comparison of two snapshots. A null current snapshot is never
        /// equivalent, while two empty collections are. Ids, titles and selection kinds compare
        /// case-sensitively; library keys, paths and source paths ignore case. Each entry must also
        /// match on its visual and card-state fingerprints.
        /// </summary>
        private static bool AreLibraryHomeSectionsEquivalent(
            IReadOnlyCollection<LibraryHomeSnapshotSection>? current,
            IReadOnlyCollection<LibraryHomeSnapshotSection> next)
        {
            if (current is null || current.Count != next.Count)
            {
                return false;
            }

            LibraryHomeSnapshotSection[] currentSections = current.ToArray();
            LibraryHomeSnapshotSection[] nextSections = next.ToArray();
            for (int sectionIndex = 0; sectionIndex < currentSections.Length; sectionIndex++)
            {
                LibraryHomeSnapshotSection currentSection =
                    currentSections[sectionIndex];
                LibraryHomeSnapshotSection nextSection =
                    nextSections[sectionIndex];
                if (!string.Equals(currentSection.Id, nextSection.Id, StringComparison.Ordinal) ||
                    !string.Equals(currentSection.Title, nextSection.Title, StringComparison.Ordinal) ||
                    currentSection.Entries.Count != nextSection.Entries.Count)
                {
                    return false;
                }

                for (int entryIndex = 0; entryIndex < currentSection.Entries.Count; entryIndex++)
                {
                    LibraryHomeSnapshotEntry currentEntry =
                        currentSection.Entries[entryIndex];
                    LibraryHomeSnapshotEntry nextEntry =
                        nextSection.Entries[entryIndex];
                    if (!string.Equals(
                            currentEntry.LibraryKey,
                            nextEntry.LibraryKey,
                            StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(
                            currentEntry.Path,
                            nextEntry.Path,
                            StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(
                            currentEntry.SourcePath,
                            nextEntry.SourcePath,
                            StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(
                            currentEntry.SelectionKind,
                            nextEntry.SelectionKind,
                            StringComparison.Ordinal) ||
                        currentEntry.SeriesTmdbId != nextEntry.SeriesTmdbId ||
                        currentEntry.SeasonNumber != nextEntry.SeasonNumber ||
                        !string.Equals(
                            GetLibraryHomeSnapshotVisualFingerprint(currentEntry),
                            GetLibraryHomeSnapshotVisualFingerprint(nextEntry),
                            StringComparison.Ordinal) ||
                        !string.Equals(
                            GetLibraryHomeCardStateFingerprint(currentEntry.CardState),
                            GetLibraryHomeCardStateFingerprint(nextEntry.CardState),
                            StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Older durable caches may not contain RenderFingerprint. The legacy
        // fallback is still useful because it compares media too; newly written
        // snapshots do not need to serialize or parse the complete entry graph.
        private static string GetLibraryHomeSnapshotVisualFingerprint(
            LibraryHomeSnapshotEntry entry) =>
            string.IsNullOrWhiteSpace(entry.RenderFingerprint)
                ? JsonSerializer.Serialize(entry.Metadata)
                : entry.RenderFingerprint;

        /// <summary>
        /// Null stays null. Otherwise a new state object carries the same five values.
        /// </summary>
        private static LibraryHomeCardState? CloneLibraryHomeCardState(LibraryHomeCardState? state) =>
            state is null
                ? null
                : new LibraryHomeCardState
                {
                    ViewedBadgeText = state.ViewedBadgeText,
                    ProgressPercent = state.ProgressPercent,
                    ElapsedMilliseconds = state.ElapsedMilliseconds,
                    DurationMilliseconds = state.DurationMilliseconds,
                    EpisodeLabel = state.EpisodeLabel
                };

        /// <summary>
        /// Joins the card state fields with "|", and a null state yields "none". Progress uses
        /// invariant round-trip formatting, and null fields become empty. For example, text "X",
        /// progress 42.5, 1000 and 2000 ms and no episode label give "X|42.5|1000|2000|".
        /// </summary>
        private static string GetLibraryHomeCardStateFingerprint(LibraryHomeCardState? state) =>
            state is null
                ? "none"
                : string.Join(
                    "|",
                    state.ViewedBadgeText,
                    state.ProgressPercent?.ToString("R", CultureInfo.InvariantCulture),
                    state.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                    state.DurationMilliseconds.ToString(CultureInfo.InvariantCulture),
                    state.EpisodeLabel);
    }
}
