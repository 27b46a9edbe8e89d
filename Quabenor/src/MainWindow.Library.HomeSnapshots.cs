/*
 * Caches the library Home screen as a snapshot document on disk and restores it at startup before
 * live data is ready. Each snapshot is stamped with SHA-256 fingerprints of library configuration,
 * playback progress and display settings, plus a metadata revision and per-file length/timestamp
 * stamps. Restore rejects snapshots whose schema, configuration or library keys no longer match,
 * renders the rest, and then checks the files in the background. Saves and file validations each
 * carry a generation counter, so a newer request makes older pending work give up. A gate
 * serializes disk writes, and a save waits while a session save is pending.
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
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// When there are no sections, the empty-state text depends on why. One message is used when
    /// every configured section is disabled, and another when some are enabled but the
    /// configured-empty case is allowed. Otherwise the existing text is left as it is. Visibility
    /// is then toggled so the sections and the empty state are never shown together.
    /// </summary>
    private void UpdateLibraryHomeEmptyState(bool hasSections)
    {
        if (!hasSections)
        {
            if (!_homeSections.Any(section => section.Enabled))
            {
                if (LibraryNoMediaText != null) LibraryNoMediaText.Text = LocalizationService.Get("Toutes les sections de l’Accueil sont désactivées");
                if (LibraryNoMediaDescription != null) LibraryNoMediaDescription.Text = LocalizationService.Get("Réactivez une section dans Paramètres → Interface → Accueil.");
            }
            else if (_homeConfiguredEmptyAllowed)
            {
                if (LibraryNoMediaText != null) LibraryNoMediaText.Text = LocalizationService.Get("Aucun média dans les sections activées");
                if (LibraryNoMediaDescription != null) LibraryNoMediaDescription.Text = LocalizationService.Get("Vous pouvez modifier les sections dans Paramètres → Interface → Accueil.");
            }
        }
        if (LibraryHomeSectionsScrollViewer != null) LibraryHomeSectionsScrollViewer.Visibility = hasSections ? Visibility.Visible : Visibility.Collapsed;
        if (LibraryContentEmptyState != null) LibraryContentEmptyState.Visibility = hasSections ? Visibility.Collapsed : Visibility.Visible;
        if (LibraryContentSubtitleText != null) LibraryContentSubtitleText.Visibility = hasSections ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool AreLibraryHomeSnapshotsAuthoritative()
    {
        // True only if every library shown on Home has a preload snapshot with persisted metadata.
        // If no library is included on Home, All returns true on the empty sequence.
        return _mediaLibraries.Where(IsLibraryIncludedOnHome).All(library => _libraryPreloadSnapshots.TryGetValue(library, out var snapshot) && snapshot.HasPersistedMetadata);
    }
    private bool TryRestoreLibraryHomeSnapshot()
    {
        // Migration runs before validation so legacy documents can pass. The migrated form is
        // saved only after validation succeeds. An empty snapshot is refused when the empty state
        // must be verified, which forces a live load instead.
        if (!_libraryHomeSnapshotStore.TryLoad(out var snapshot) || snapshot == null) return false;
        var migrated = TryMigrateLegacyHomeSnapshot(snapshot);
        if (!IsValidLibraryHomeSnapshot(snapshot) || snapshot.Sections.Count == 0 && ShouldVerifyLibraryHomeEmptyState()) return false;
        if (migrated) QueueLibraryHomeSnapshotSave(snapshot);
        // A stale snapshot is still rendered. isCurrent only feeds the trace events, while file
        // validation below can queue a reload.
        var isCurrent = IsCurrentLibraryHomeSnapshot(snapshot);
        var mediaCount = snapshot.Sections.Sum(section => section.Entries.Count);
        UiPerformanceTrace.Event(
            "HOME_CACHE_STATE",
            $"snapshot_restored=true current={isCurrent} " +
            $"sections={snapshot.Sections.Count} " +
            $"media={mediaCount}");
        UiPerformanceTrace.Event("HOME_MEDIA_COUNT", $"count={mediaCount} source=snapshot");
        UiPerformanceTrace.Event(
            "HOME_SECTION_COUNT",
            $"count={snapshot.Sections.Count} source=snapshot current={isCurrent}");
        RenderLibraryHomeSections(snapshot.Sections, false);
        QueueLibraryHomeSnapshotFileValidation(snapshot);
        return true;
    }

    private string[] GetAvailableCustomPlaylistSortCriterionKeys()
    {
        // With no playlist selected, every criterion key is offered, subject only to menu
        // visibility. With a playlist, each usable location expands to its playback paths, and
        // paths are deduplicated case-insensitively.
        if (_selectedCustomPlaylist == null) return VisibleMenuOptions(_librarySortOptions, CustomPlaylistSortCriterionKeys);
        var playlistMediaPaths = GetCustomPlaylistMediaItems(_selectedCustomPlaylist)
            .Where(item => IsUsablePlaylistLocation(item.Path))
            .SelectMany(item => ResolveCustomPlaylistPlaybackPaths(item.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var hasTmdbAssociatedMedia = playlistMediaPaths.Any(path =>
        {
            var library = FindOwningMediaLibrary(path, null);
            var metadata = GetLibraryCardMetadata(path, library);
            return metadata != null && (metadata.TmdbId > 0 || metadata.SeriesTmdbId is > 0);
        });
        var hasMovieMedia = playlistMediaPaths.Any(path =>
        {
            var library = FindOwningMediaLibrary(path, null);
            return IsLibraryMovieMedia(path, GetLibraryCardMetadata(path, library), library);
        });
        // TMDB rating sorting appears only if at least one path has a movie or series TMDB id
        // above zero. Duration sorting needs at least one movie. For example, a playlist of series
        // episodes without TMDB ids loses both options, and all other keys pass through.
        var availableCriteria = CustomPlaylistSortCriterionKeys.Where(key => key switch
        {
            "Note TMDB" => hasTmdbAssociatedMedia,
            "Durée" => hasMovieMedia,
            _ => true
        });
        return VisibleMenuOptions(_librarySortOptions, availableCriteria);
    }

    private bool IsValidLibraryHomeSnapshot(LibraryHomeSnapshotDocument snapshot)
    {
        // The schema must be exactly 3 and SavedUtc must be set. The configuration fingerprint
        // must match the current one, so any library or section change discards the whole
        // snapshot.
        if (snapshot.SchemaVersion != 3 ||
            snapshot.SavedUtc == default ||
            snapshot.LibraryConfigurationFingerprint != GetLibraryHomeConfigurationFingerprint()) return false;
        var libraryKeys = _mediaLibraries.Select(GetLibraryHomeKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One entry that points to a library key no longer configured, or that has a blank path,
        // rejects the entire snapshot rather than just that entry.
        if (snapshot.Sections.SelectMany(section => section.Entries).Any(entry => !libraryKeys.Contains(entry.LibraryKey) || string.IsNullOrWhiteSpace(entry.Path))) return false;
        return true;
    }

    private bool IsCurrentLibraryHomeSnapshot(LibraryHomeSnapshotDocument snapshot)
    {
        // "unavailable" never counts as current, even if the snapshot recorded the same value.
        var metadataRevision = GetLibraryHomeMetadataRevision();
        return snapshot.ProgressFingerprint == GetLibraryHomeProgressFingerprint() &&
               snapshot.DisplayFingerprint == GetLibraryHomeDisplayFingerprint() &&
               metadataRevision != "unavailable" &&
               snapshot.MetadataRevision == metadataRevision;
    }

    private void QueueLibraryHomeSnapshotFileValidation(LibraryHomeSnapshotDocument snapshot)
    {
        // Each call bumps the generation, so only the latest queued validation may act on its
        // result once it reaches the UI thread.
        var generation = Interlocked.Increment(ref _libraryHomeSnapshotValidationGeneration);
        RunScheduled(() =>
        {
            // An entry counts as missing if its path is gone, or if it has a separate source path
            // that is gone. A source path equal to the path, ignoring case, is not checked twice.
            var missing = snapshot.Sections.SelectMany(section => section.Entries)
                .Where(entry => !File.Exists(entry.Path) || (!string.IsNullOrWhiteSpace(entry.SourcePath) &&
                    !string.Equals(entry.SourcePath, entry.Path, StringComparison.OrdinalIgnoreCase) && !File.Exists(entry.SourcePath)))
                .Select(GetLibraryHomeSnapshotEntryKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (missing.Count == 0) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (_isClosing || generation != Volatile.Read(in _libraryHomeSnapshotValidationGeneration)) return;
                UiPerformanceTrace.Event("HOME_CACHE_STATE", $"snapshot_missing_paths={missing.Count} retained=true");
                // The snapshot stays on screen and a full reload is queued; missing entries are
                // not removed individually.
                QueueLibraryHomeReload("snapshot_file_validation");
            });
        }, BackgroundResource.Disk, BackgroundWorkPriority.Maintenance);
    }

    private static string GetLibraryHomeSnapshotEntryKey(LibraryHomeSnapshotEntry entry)
        => entry.LibraryKey + "|" + entry.Path;

    private LibraryHomeSnapshotDocument? CreateLibraryHomeSnapshot(List<LibraryHomeSnapshotSection> sections)
    {
        // Null means "do not save". Entries are stamped in place, so they stay modified even when
        // null is returned.
        if (sections.Count == 0 && ShouldVerifyLibraryHomeEmptyState()) return null;
        // Never persist an unverifiable stamp.
        foreach (var entry in sections.SelectMany(section => section.Entries))
        {
            // Reading the stamp and then matching it rejects files that are missing or unreadable,
            // since those get 0/0 and the match fails on Exists. A missing media or source file
            // therefore aborts the whole snapshot.
            SetLibraryHomeFileStamp(entry.Path, out var length, out var ticks);
            entry.MediaLength = length;
            entry.MediaLastWriteUtcTicks = ticks;
            if (!MatchesLibraryHomeFileStamp(entry.Path, entry.MediaLength, entry.MediaLastWriteUtcTicks)) return null;
            if (!string.IsNullOrWhiteSpace(entry.SourcePath))
            {
                SetLibraryHomeFileStamp(entry.SourcePath, out var sourceLength, out var sourceTicks);
                entry.SourceLength = sourceLength;
                entry.SourceLastWriteUtcTicks = sourceTicks;
                if (!MatchesLibraryHomeFileStamp(entry.SourcePath, entry.SourceLength, entry.SourceLastWriteUtcTicks)) return null;
            }
            // Poster stamps are recorded but not checked, so a missing poster is stored as length
            // 0 and ticks 0.
            if (!string.IsNullOrWhiteSpace(entry.Metadata?.PosterLocalPath))
            {
                SetLibraryHomeFileStamp(entry.Metadata.PosterLocalPath, out var posterLength, out var posterTicks);
                entry.PosterLength = posterLength;
                entry.PosterLastWriteUtcTicks = posterTicks;
            }
        }
        return new LibraryHomeSnapshotDocument
        {
            LibraryConfigurationFingerprint = GetLibraryHomeConfigurationFingerprint(),
            ProgressFingerprint = GetLibraryHomeProgressFingerprint(),
            MetadataRevision = GetLibraryHomeMetadataRevision(),
            DisplayFingerprint = GetLibraryHomeDisplayFingerprint(),
            SavedUtc = DateTime.UtcNow,
            Sections = sections
        };
    }

    private void QueueLibraryHomeSnapshotSave(LibraryHomeSnapshotDocument snapshot)
    {
        // Nothing is saved in degraded startup or without a metadata revision, because such a
        // snapshot could never be judged current.
        if (_startupHomeDegraded) return;
        if (string.Equals(snapshot.MetadataRevision, "unavailable", StringComparison.Ordinal)) return;
        // The mobile sections are updated right away, even if this save is later superseded.
        _mobileHomeSections = snapshot.Sections.ToArray();
        var generation = Interlocked.Increment(ref _libraryHomeSnapshotSaveGeneration);
        _ = _backgroundTaskScheduler.ScheduleAsync(
            "home.snapshot-save",
            BackgroundWorkPriority.Maintenance,
            BackgroundResource.Disk,
            async _ =>
            {
                // Never let the home writer compete with the session writer.
                while (!_isClosing &&
                       generation == Volatile.Read(in _libraryHomeSnapshotSaveGeneration) &&
                       Volatile.Read(in _backgroundSessionSavePending) != 0)
                {
                    await Task.Delay(25).ConfigureAwait(false);
                }
                if (_isClosing || generation != Volatile.Read(in _libraryHomeSnapshotSaveGeneration)) return;
                await _libraryHomeSnapshotSaveGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Rechecked after acquiring the gate, because a newer save may have been
                    // queued while this one waited for it.
                    if (_isClosing || generation != Volatile.Read(in _libraryHomeSnapshotSaveGeneration)) return;
                    _libraryHomeSnapshotStore.Save(snapshot);
                }
                finally
                {
                    _libraryHomeSnapshotSaveGate.Release();
                }
            });
    }

    private string GetLibraryHomeMetadataRevision()
    {
        try
        {
            var stamp = _mediaRepository.GetMetadataFileStamp();
            // The revision is the stamp's ticks in lowercase hex, then "-", then the second value
            // in hex. For example, a second value of 255 ends in "-ff". A minimum date together
            // with a non-positive second value means no metadata.
            return stamp.Item1 == DateTime.MinValue && stamp.Item2 <= 0
                ? "unavailable"
                : stamp.Item1.Ticks.ToString("x", CultureInfo.InvariantCulture) + "-" +
                  stamp.Item2.ToString("x", CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return "unavailable";
        }
    }

    private string GetLibraryHomeConfigurationFingerprint(bool includeSections = true)
    {
        var value = new StringBuilder();
        // A fixed prefix is part of the hash input, so changing it invalidates every stored
        // fingerprint.
        value.Append("regular-series-playback-294\n");
        if (includeSections)
            value.Append(JsonSerializer.Serialize(_homeSections)).Append('\n');
        // Libraries are hashed in list order, so reordering them changes the fingerprint. Recently
        // added items are sorted by path, so their order does not.
        foreach (var library in _mediaLibraries)
        {
            value.Append(GetLibraryHomeKey(library)).Append('|')
                .Append(library.Visibility).Append('|')
                .Append(library.UseOriginalTitles).Append('|')
                .Append(library.Language).Append('|')
                .Append(library.ArtworkLanguagePreference).Append('\n');
            // A null list is treated as empty and null items are skipped.
            foreach (var recent in (library.RecentlyAdded ?? []).Where(item => item != null).OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
                value.Append(recent.Path).Append(':').Append(recent.AddedUtc.Ticks).Append('\n');
        }
        return ComputeLibraryHomeFingerprint(value.ToString());
    }

    private string GetLibraryHomeProgressFingerprint()
    {
        var value = new StringBuilder();
        // Sorting by key makes the hash independent of dictionary order. UpdatedUtc is converted
        // to UTC so the same instant always hashes the same way.
        foreach (var pair in _libraryMediaProgress.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var progress = pair.Value;
            value.Append(pair.Key).Append('|')
                .Append(progress.PositionMilliseconds).Append('|')
                .Append(progress.DurationMilliseconds).Append('|')
                .Append(progress.IsWatched).Append('|')
                .Append(progress.UpdatedUtc.ToUniversalTime().Ticks).Append('\n');
        }
        return ComputeLibraryHomeFingerprint(value.ToString());
    }

    private string GetLibraryHomeDisplayFingerprint()
    {
        // Switching grid or list view, the column count, the list size or the interface language
        // makes existing snapshots non-current.
        return ComputeLibraryHomeFingerprint(
            $"home-card-source-v3|{_libraryUsesGridView}|{_libraryGridColumns}|" +
            $"{FixedLibraryListSizePercent}|{_interfaceLanguage}");
    }

    private static string GetLibraryHomeKey(MediaLibraryData library)
    {
        // Sources are sorted, so reordering them keeps the key. Renaming the library or changing
        // its type gives a new key, and snapshot entries under the old key then fail validation.
        return ComputeLibraryHomeFingerprint(string.Join(
            '\n',
            library.Name,
            library.Type,
            string.Join('|', GetLibrarySources(library).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))));
    }

    private static string ComputeLibraryHomeFingerprint(string value)
    {
        // Produces 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private static TmdbMediaMetadata? CreateLibraryHomeMetadataSnapshot(TmdbMediaMetadata? metadata)
    {
        // Null passes through. Cast is emptied on the returned object, so cast lists are not
        // stored in the snapshot.
        if (metadata == null) return null;
        var clone = metadata.CreateSynchronizationSnapshot();
        clone.Cast = [];
        return clone;
    }

    private static bool MatchesLibraryHomeFileStamp(string path, long length, long lastWriteUtcTicks)
    {
        // Requires an exact match of both length and write ticks. A blank path, a missing file or
        // a listed I/O error gives false.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var file = new FileInfo(path);
            return file.Exists && file.Length == length && file.LastWriteTimeUtc.Ticks == lastWriteUtcTicks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static void SetLibraryHomeFileStamp(string path, out long length, out long lastWriteUtcTicks)
    {
        // Both outputs stay 0 for a blank path, a missing file or a listed I/O error.
        length = 0;
        lastWriteUtcTicks = 0;
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return;
            length = file.Length;
            lastWriteUtcTicks = file.LastWriteTimeUtc.Ticks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }
}
