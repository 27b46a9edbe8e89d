/*
 * Handles per-media user state (watchlist and hidden flags) and serves snapshots of window state
 * to a mobile API. Context-menu actions call ToggleMediaUserState, which records a journal entry
 * around each repository write. Repository change notifications come back through
 * RefreshMediaUserStatePresentation, which redraws the affected cards, playlists, home sections
 * and search. The mobile-facing members copy libraries and home configuration into separate
 * objects. They also describe catalogue entries, report which items a previous or next command
 * would target, and defer window closing through a short timer that checks the closing conditions
 * again.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Groups entries by library and comparison key, so a series appears once rather than once per
    /// episode. A group qualifies when any of its entries has the requested flag set. The first
    /// entry's IsSeries decides whether the series or the movie resolver picks the card source.
    /// Added date and extra data are left empty, and the result is sorted by title with a natural
    /// comparer and capped at the first 200.
    /// </summary>
    private IReadOnlyList<LibraryHomeMediaEntry> BuildHomePersonalEntries(
        IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime DateAdded, string ComparisonKey, bool IsSeries)> allEntries,
        MediaUserStateField field)
    {
        var result = new List<LibraryHomeMediaEntry>();
        foreach (var group in allEntries.GroupBy(entry => (entry.Library, entry.ComparisonKey)))
        {
            var entries = group.ToArray();
            // Always reads state with the Media selection kind, whatever kind the entries came
            // from.
            if (!entries.Any(entry => GetMediaUserState(entry.Path, entry.Library, entry.Metadata, LibrarySelectionKind.Media).ValueOf(field)))
            {
                continue;
            }

            var source = entries[0].IsSeries
                ? ResolveHomeSeriesCardSource(entries.Select(entry => (entry.Path, entry.Metadata)))
                : ResolveHomeMovieCardSource(entries.Select(entry => (entry.Path, entry.Metadata)));
            result.Add(new LibraryHomeMediaEntry(
                entries[0].Library,
                source.Item1,
                source.Item2,
                DateTime.MinValue,
                null,
                LibrarySelectionKind.Media));
        }

        return result
            .OrderBy(entry => GetHomeMediaTitle(entry.Library, entry.Path, entry.Metadata), NaturalTextComparer.Instance)
            .Take(200)
            .ToArray();
    }

    /// <summary>
    /// The watchlist item works on the path resolved for the given kind. The hidden item may target
    /// a different path so that "show again" clears a hide stored at another level of a series.
    /// </summary>
    private void AddMediaUserStateActions(ContextMenu menu, string path, MediaLibraryData? library, TmdbMediaMetadata? metadata, LibrarySelectionKind kind)
    {
        var state = GetMediaUserState(path, library, metadata, kind);
        AddConfiguredContextAction(
            menu,
            "WatchlistToggle",
            state.Watchlist
                ? "Retirer de À regarder"
                : "Ajouter à À regarder",
            () => ToggleMediaUserState(path, library, metadata, kind, MediaUserStateField.Watchlist),
            state.Watchlist);

        var hiddenPath = ResolveMediaUserStatePath(path, library, metadata, kind);
        // A visible series item can still be hidden at episode or season level. Only in that case
        // are those paths checked, and an episode-level hide takes precedence over a season-level
        // one.
        if (!state.Hidden && IsSeriesMedia(metadata, library))
        {
            var episodePath = ResolveMediaUserStatePath(path, library, metadata, LibrarySelectionKind.Media);
            var seasonPath = GetSeriesSeasonStatePath(path, library, metadata);
            if (!string.Equals(episodePath, hiddenPath, StringComparison.OrdinalIgnoreCase)
                && _mediaRepository.GetUserState(episodePath).Hidden)
            {
                hiddenPath = episodePath;
            }
            else if (seasonPath is not null && _mediaRepository.GetUserState(seasonPath).Hidden)
            {
                hiddenPath = seasonPath;
            }
        }
        var hidden = _mediaRepository.GetUserState(hiddenPath).Hidden;
        AddConfiguredContextAction(
            menu,
            "HiddenToggle",
            hidden
                ? "Afficher de nouveau"
                : "Masquer",
            () => ToggleMediaUserState(hiddenPath, null, null, LibrarySelectionKind.Media, MediaUserStateField.Hidden),
            hidden);
    }

    /// <summary>
    /// Flips one flag: reads the current value, journals before and after snapshots, then writes
    /// the inverse. A MediaId missing before the write is stored as an empty string and replaced
    /// with the repository's id once the write succeeds. If Create itself throws, there is no
    /// journal entry and the only effect is the toast.
    /// </summary>
    private void ToggleMediaUserState(
        string path,
        MediaLibraryData? library,
        TmdbMediaMetadata? metadata,
        LibrarySelectionKind kind,
        MediaUserStateField field)
    {
        var statePath = ResolveMediaUserStatePath(path, library, metadata, kind);
        var before = _mediaRepository.GetUserState(statePath);
        var current = before.ValueOf(field);
        var nextValue = !current;
        var beforeSnapshot = new QuabenorUserStateSnapshot(before.MediaId ?? string.Empty, statePath, field, current);
        var afterSnapshot = new QuabenorUserStateSnapshot(before.MediaId ?? string.Empty, statePath, field, nextValue);
        QuabenorJournalEntry? operation = null;
        try
        {
            operation = _operationJournal.Create(
                "MediaUserState",
                $"{field} : {Path.GetFileName(statePath)}",
                before.MediaId,
                beforeSnapshot,
                afterSnapshot,
                statePath,
                true);
            _operationJournal.Start(operation.Id);
            // The write also receives the value read at the start. A false result is turned into
            // an exception so that the catch block handles it the same way as any other failure.
            if (!_mediaRepository.TrySetUserState(statePath, field, nextValue, current, out _, out var after))
            {
                throw new IOException("La préférence du média n’a pas pu être enregistrée.");
            }

            _operationJournal.UpdateAfter(operation.Id, afterSnapshot with { MediaId = after.MediaId });
            _operationJournal.Complete(operation.Id, true);
            ShowLatestOperation(operation.Id);
        }
        catch (Exception ex)
        {
            // The state is read again to decide how to close the journal entry. If the flag still
            // has its old value, nothing changed and the entry is marked failed. If it differs,
            // the write landed but the steps after it did not complete, so the entry is flagged
            // for recovery.
            if (operation is not null)
            {
                var latest = _mediaRepository.GetUserState(statePath);
                if (latest.ValueOf(field) == current)
                {
                    _operationJournal.Fail(operation.Id, ex);
                }
                else
                {
                    _operationJournal.RequireRecovery(operation.Id, ex.ToString());
                }
            }

            ShowToast(LocalizationService.Format("Impossible de modifier le média : {0}", ex.Message));
        }
    }

    /// <summary>
    /// Kind is expected to look like "user_state:Hidden". The text after the prefix length is
    /// parsed as a field name. Enum.TryParse also accepts numeric text, so IsDefined rejects
    /// numbers that are not a declared field. In either rejected case only the quick-action refresh
    /// runs.
    /// </summary>
    private void RefreshMediaUserStatePresentation(MediaRepositoryChange change)
    {
        QueueCardQuickActionRefresh(change.FilePath);
        var prefix = "user_state:";
        if (!Enum.TryParse<MediaUserStateField>(change.Kind[prefix.Length..], out var field)
            || !Enum.IsDefined(field))
        {
            return;
        }

        _smartPlaylistService.InvalidateMedia(change.FilePath, field.ToString(), _mediaLibraries, _customPlaylists);
        if (field == MediaUserStateField.Hidden)
        {
            // A change to the hidden flag invalidates the cached all-hidden flag and the
            // additional-media lookup, so later visibility checks see the new state.
            _homeAllKnownMediaHidden = false;
            _libraryAdditionalLookupCache = null;
            RefreshVisibleAdditionalMediaCards();
        }

        if (_isLibraryPlaylistsVisible)
        {
            if (_selectedCustomPlaylist is not null)
            {
                RefreshCustomPlaylistMediaCards(new[] { change.FilePath });
            }
            else
            {
                RefreshLibraryPlaylistsCards();
            }
        }
        else if (_selectedMediaLibrary is not null)
        {
            // Matches the changed path itself or anything beneath it when it is a folder. For
            // example, a change on D:\Series\Show (trailing separators trimmed) matches
            // D:\Series\Show\S01E01.mkv.
            var affectedPaths = _libraryAllFiles
                .Where(path => string.Equals(path, change.FilePath, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith($"{change.FilePath.TrimEnd('\\', '/')}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // An empty match set is passed as null rather than as an empty array.
            RenderFilteredLibraryItems(affectedPaths.Length == 0 ? null : affectedPaths);
            if (field == MediaUserStateField.Hidden
                && !string.IsNullOrWhiteSpace(_libraryDetailMediaPath)
                && IsSeriesMedia(_libraryDetailMetadata, _selectedMediaLibrary))
            {
                BuildLibrarySeriesSeasonCards();
            }
        }

        QueueLibraryHomeSectionsRefresh(source: "media_user_state");
        if (field == MediaUserStateField.Hidden)
        {
            ScheduleGlobalSearchPresentation(forceRequery: true);
        }
    }

    /// <summary>
    /// Walks the detail panel's fixed layout: StackPanel sections, each holding a ScrollViewer
    /// whose content is a StackPanel of card buttons. Sections that don't follow this shape are
    /// skipped and keep their current visibility.
    /// </summary>
    private void RefreshVisibleAdditionalMediaCards()
    {
        if (LibraryDetailOwnedActorMediaPanel is null)
        {
            return;
        }

        foreach (var actorSection in LibraryDetailOwnedActorMediaPanel.Children.OfType<StackPanel>())
        {
            if (actorSection.Children.OfType<ScrollViewer>().FirstOrDefault()?.Content is not StackPanel panel)
            {
                continue;
            }

            foreach (var button in panel.Children.OfType<Button>())
            {
                // Cards without a local path are left as they are.
                if (button.Tag is not LibraryAdditionalMediaCard additionalCard
                    || additionalCard.LocalPath is not { } mediaPath)
                {
                    continue;
                }

                button.Visibility = IsMediaHidden(
                    mediaPath,
                    additionalCard.Library,
                    additionalCard.Metadata,
                    LibrarySelectionKind.Media)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Sections tagged related, other or genre follow their settings. Untagged sections and
            // unknown tags count as enabled.
            var sectionEnabled = (actorSection.Tag as string) switch
            {
                "related" => _showRelatedMedia,
                "other" => _showOtherMedia,
                "genre" => _showOtherMediaSameGenre,
                _ => true
            };
            // A section shows only if it is enabled and still has at least one visible card. The
            // outer panel shows only if some section is visible.
            actorSection.Visibility = sectionEnabled
                && panel.Children.OfType<Button>().Any(button => button.Visibility == Visibility.Visible)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        LibraryDetailOwnedActorMediaPanel.Visibility = LibraryDetailOwnedActorMediaPanel.Children
            .OfType<StackPanel>()
            .Any(section => section.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Closing is allowed only when startup has finished and no dialog, close, synchronization,
    /// playback startup, fullscreen transition or backup is in progress.
    /// </summary>
    private bool CanCloseFromMobile()
        => _applicationStartupReady
            && !_isClosing
            && !_displayRefreshCloseInProgress
            && IsEnabled
            && _modalDialogDepth == 0
            && !_settingsDialogOpening
            && !_tmdbSynchronizationInProgress
            && !_playbackStartupBusy
            && !_fullscreenTransitionInProgress
            && !QuabenorBackupService.IsBusy;

    /// <summary>
    /// Returns true when a close has been scheduled, not when the window has actually closed. The
    /// queued flag stops a second request from stacking another timer until the first tick runs.
    /// </summary>
    internal bool TryQueueMobileClose()
    {
        if (_mobileCloseQueued || !CanCloseFromMobile())
        {
            return false;
        }

        _mobileCloseQueued = true;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _mobileCloseQueued = false;
            // Conditions can change during the 250 ms delay, so mobile access and the closing
            // conditions are checked again before closing.
            if (!QuabenorMobileApi.AccessEnabled || !CanCloseFromMobile())
            {
                return;
            }

            try
            {
                // The confirmation flag is set only for the duration of the Close call, and the
                // finally block resets it even if Close throws.
                _mobileCloseConfirmed = true;
                Close();
            }
            finally
            {
                _mobileCloseConfirmed = false;
            }
        };
        timer.Start();
        return true;
    }

    /// <summary>
    /// DistinctBy keeps the first library for each key, so duplicate keys appear once.
    /// </summary>
    internal MobileLibrary[] GetMobileLibraries()
        => _mediaLibraries
            .Select(library => new MobileLibrary(LibraryIndexStore.GetLibraryKey(library), library.Name, library.Type, GetLibraryCoverIcon(library)))
            .DistinctBy(library => library.Id)
            .ToArray();

    private void RefreshMobileLibraryConfiguration()
    {
        LocalAccounts.SetConfiguredMobileLibraries(_mediaLibraries.Select(library =>
            (LibraryIndexStore.GetLibraryKey(library), NavigationService.EnsureLibraryIdentity(library))));
    }

    /// <summary>
    /// Returns a detached copy of the first library whose key matches, or null when none does.
    /// </summary>
    internal MediaLibraryData? CaptureMobileLibrary(string libraryId)
    {
        var library = _mediaLibraries.FirstOrDefault(candidate => LibraryIndexStore.GetLibraryKey(candidate) == libraryId);
        return library is null ? null : SnapshotMobileLibrary(library);
    }

    internal LocalAccounts.MobileSearchLibrary[] CaptureMobileSearchLibraries()
        => _mediaLibraries
            .Select(library => new LocalAccounts.MobileSearchLibrary(
                LibraryIndexStore.GetLibraryKey(library),
                SnapshotMobileLibrary(library),
                GetLibraryCoverIcon(library)))
            .DistinctBy(library => library.Id)
            .ToArray();

    internal LocalAccounts.MobileHomeSource CaptureMobileHome()
    {
        // Libraries that share a home key, compared case-insensitively, collapse to the first one.
        // Only enabled sections are taken, as clones.
        var libraries = _mediaLibraries
            .Where(IsLibraryIncludedOnHome)
            .GroupBy(GetLibraryHomeKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var library = group.First();
                    return new LocalAccounts.MobileHomeLibrary(
                        LibraryIndexStore.GetLibraryKey(library),
                        SnapshotMobileLibrary(library));
                },
                StringComparer.OrdinalIgnoreCase);
        var sections = _homeSections.Where(section => section.Enabled)
            .Select(section => section.Clone())
            .ToArray();
        // Progress changes from the phone mark the home data dirty. A mobile-only watch-state
        // refresh is tried first, and then a full rebuild unless startup is degraded. A rebuild is
        // accepted only if it is complete, and an empty result only if empty-state verification is
        // not required. When neither step succeeds, the flag stays set and the next call tries
        // again.
        if (_mobileHomePhoneProgressDirty)
        {
            if (TryRefreshLibraryHomeWatchState(mobileOnly: true))
            {
                _mobileHomePhoneProgressDirty = false;
            }
            else if (!_startupHomeDegraded
                && TryBuildLibraryHomeSections(
                    requireAuthoritativeSnapshots: true,
                    out var builtSections,
                    out var complete)
                && complete
                && (builtSections.Count != 0 || !ShouldVerifyLibraryHomeEmptyState()))
            {
                _mobileHomeSections = CloneLibraryHomeSnapshotSections(builtSections);
                _mobileHomePhoneProgressDirty = false;
            }
        }
        var readyHomeSnapshot = _mobileHomeSections;

        // With no ready snapshot but enabled sections and no pending watch changes, persistence of
        // a snapshot is queued. The configuration fingerprint is supplied only in that no-snapshot
        // case.
        var deferredPersistence = readyHomeSnapshot is null
            && sections.Length > 0
            && !_homeViewModel.HasPendingWatchChanges;
        if (deferredPersistence)
        {
            QueueLibraryHomeSnapshotPersistence();
        }

        return new LocalAccounts.MobileHomeSource(
            libraries,
            sections,
            readyHomeSnapshot,
            _libraryHomeSnapshotStore,
            readyHomeSnapshot is null && sections.Length > 0 ? GetLibraryHomeConfigurationFingerprint(true) : null);
    }

    /// <summary>
    /// Copies only the name, type, original-title option and folders. The folder list is new, so
    /// later edits to the live library's list do not reach the copy. Other properties keep their
    /// defaults.
    /// </summary>
    private static MediaLibraryData SnapshotMobileLibrary(MediaLibraryData library)
        => new()
        {
            Name = library.Name,
            Type = library.Type,
            UseOriginalTitles = library.UseOriginalTitles,
            Folders = library.Folders.ToList()
        };

    /// <summary>
    /// Item type is "series" for series media, otherwise "movie" when the policy resolves a movie,
    /// otherwise "video". Only series get a grouping key. An entry counts as an episode only if it
    /// is series media, belongs to a series library or has an episode number of 0 or more, and has
    /// an extension listed in MediaExtensions.
    /// </summary>
    internal static (string Title, string ItemType, string? MovieSeriesComparisonKey, bool IsEpisode) DescribeMobileCatalogueEntry(string path, TmdbMediaMetadata? metadata, MediaLibraryData library)
    {
        var isSeries = IsSeriesMedia(metadata, library);
        var mediaKind = LibraryMediaTypePolicy.Resolve(library.Type, metadata).Kind;
        var title = GetHomeMediaTitle(library, path, metadata);
        var itemType = isSeries
            ? "series"
            : mediaKind == LibraryMediaKind.Movie
                ? "movie"
                : "video";
        var comparisonKey = isSeries
            ? GetLibrarySeriesDisplayGroupKey(path, metadata, seriesContext: true, library: library)
            : null;
        var isEpisode = isSeries
            && (IsSeriesLibrary(library.Type) || metadata?.EpisodeNumber is >= 0)
            && MediaExtensions.Contains(Path.GetExtension(path));
        return (title, itemType, comparisonKey, isEpisode);
    }

    /// <summary>
    /// Returns null for an unknown library id. Unlike the catalogue description, the type here is
    /// only ever "series" or "movie".
    /// </summary>
    internal MobileDetailPresentation? DescribeMobileMedia(string libraryId, LocalAccounts.MobileDetailAccess item)
    {
        var library = _mediaLibraries.FirstOrDefault(candidate => LibraryIndexStore.GetLibraryKey(candidate) == libraryId);
        if (library is null)
        {
            return null;
        }

        return new MobileDetailPresentation(
            GetLibraryCardTitle(item.Path, item.Metadata, library),
            ResolvePreferredContentRating(item.Metadata),
            IsSeriesMedia(item.Metadata, library) ? "series" : "movie");
    }

    /// <summary>
    /// Lists the locations a previous or next command would lead to. Returning the current location
    /// means the command stays on the current item, for example by restarting it or moving between
    /// chapters.
    /// </summary>
    private string[] MobileNavigationTargets(bool previous)
    {
        if (_currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return Array.Empty<string>();
        }

        var currentLocation = Playlist[_currentIndex].Location;
        var time = SeekAwarePlaybackPosition;
        var marker = previous ? CurrentChapterSkipPreviousAction() : null;
        // Previous with an active skip marker, once playback has passed the marker's start, stays
        // on the item.
        if (marker is not null && !marker.Returned && time > marker.Start)
        {
            return new[] { currentLocation };
        }

        // Previous more than 5000 into the item stays when more than one chapter marker lies at or
        // before the position (with 250 of tolerance). When there are no markers, it stays if the
        // player reports several chapters and is past the first.
        if (previous
            && marker is null
            && time > 5000
            && (_chapterMarkers.Count(marker => marker.TimeOffset <= time + 250) > 1
                || (_chapterMarkers.Count == 0
                    && _mediaPlayer.ChapterCount > 1
                    && _mediaPlayer.Chapter > 0)))
        {
            return new[] { currentLocation };
        }

        // Next stays on the item when chapters are prioritized and a later chapter exists.
        if (!previous
            && _prioritizeChapters
            && (_chapterMarkers.Any(marker => marker.TimeOffset > time + 250)
                || (_chapterMarkers.Count == 0
                    && _mediaPlayer.ChapterCount > 1
                    && _mediaPlayer.Chapter >= 0
                    && _mediaPlayer.Chapter + 1 < _mediaPlayer.ChapterCount)))
        {
            return new[] { currentLocation };
        }

        if (previous && Playlist.Count == 1)
        {
            return new[] { currentLocation };
        }

        // Shuffle (outside continuous series playback) can land on any other item, so every other
        // location that allows automatic advance is returned.
        if (!previous && _shufflePlayback && !_librarySeriesContinuousPlayback && Playlist.Count > 1)
        {
            return Playlist.Where((_, index) => index != _currentIndex)
                .Select(item => item.Location)
                .Where(CanAutomaticallyAdvanceTo)
                .ToArray();
        }

        // Without a series policy, previous wraps around: index 0 of 3 gives 2. Next at the last
        // index gives 0 with repeat and -1 without.
        var nextIndex = HasSeriesAutomaticPlaybackPolicy
            ? NextAllowedSeriesQueueIndex(previous)
            : previous
                ? _currentIndex > 0 ? _currentIndex - 1 : Playlist.Count - 1
                : _currentIndex + 1 < Playlist.Count ? _currentIndex + 1 : _repeatPlaylist ? 0 : -1;
        if (nextIndex < 0)
        {
            // When there is no next queue item, the enhanced next location is used if one is set.
            // Previous returns nothing in that case.
            return previous || string.IsNullOrWhiteSpace(_enhancedNextLocation)
                ? Array.Empty<string>()
                : new[] { _enhancedNextLocation! };
        }

        return new[] { Playlist[nextIndex].Location };
    }

    /// <summary>
    /// True only when the loaded media is the same item as the playlist entry at the current index
    /// and no dialog or close is in progress.
    /// </summary>
    private bool HasMobilePlaybackContext()
        => !_isClosing
            && IsEnabled
            && _modalDialogDepth == 0
            && !_settingsDialogOpening
            && _currentMedia is not null
            && _currentIndex >= 0
            && _currentIndex < Playlist.Count
            && MediaLocationsMatch(Playlist[_currentIndex].Location, _currentMedia.Location);
}
