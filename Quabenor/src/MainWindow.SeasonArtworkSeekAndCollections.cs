/*
 * Keeps season poster artwork, seek state and the incomplete-collection filter up to date in the
 * main window. Season poster surfaces are held by weak reference. QueueSeasonArtworkUpdate merges
 * bursts of requests into one background snapshot load, and only surfaces whose fingerprint
 * changed are refreshed. Seeks go through a pending target and a single in-flight request:
 * TrySendPendingSeek sends a seek, and AdvanceSeekConfirmation clears it once the player confirms
 * it or after a timeout, then sends whatever was queued meanwhile. Metadata JSON changes pass
 * series ids to QueueCollectionFactsChanged, which prunes cached collection groups and re-renders
 * the filtered library; id 0 stands for everything.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Windows.Markup;

namespace FusePlayer;

public partial class MainWindow : IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Merges refresh requests. Each call bumps the generation, but only a call made while nothing
    /// is queued posts dispatcher work. Later calls only mark the running pass as outdated, so its
    /// finally block posts one more pass.
    /// </summary>
    private void QueueSeasonArtworkUpdate()
    {
        if (_isClosing || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        // Incremented even when a pass is already queued, so that pass can tell its snapshot is
        // stale.
        Interlocked.Increment(ref _seasonArtworkGeneration);
        // Exchange returns the previous flag; non-zero means a pass is pending and will see this
        // request through the generation check.
        if (Interlocked.Exchange(ref _seasonArtworkQueued, 1) != 0)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(async () =>
        {
            // Captured before the load, so any request during the load makes the generations
            // differ.
            var requestGeneration = Volatile.Read(ref _seasonArtworkGeneration);
            try
            {
                // The fingerprint joins every season's poster path, source, edit flags, remote
                // path and selection time (round-trip format) with newlines. Keys with identical
                // fingerprints count as unchanged, and keys are compared case-insensitively.
                var snapshot = await _backgroundTaskScheduler.Schedule(
                    "season.artwork-snapshot",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Disk,
                    _ => _mediaRepository.LoadSeriesArtworkSnapshot()
                        .ToDictionary(
                            pair => pair.Key,
                            pair => (Seasons: (IReadOnlyList<TmdbSeriesSeasonMetadata>)pair.Value,
                                Fingerprint: string.Join("\n", pair.Value.Select(season =>
                                    $"{season.SeasonNumber}|{season.PosterLocalPath}|{season.PosterSource}|{season.IsPosterUserEdited}|{season.IsUserEdited}|{season.PosterRemotePath}|{season.PosterSelectionUtc:O}"))),
                            StringComparer.OrdinalIgnoreCase),
                    cancellationToken: ApplicationStartup.Cancellation);
                // A newer request arrived during the load, so this snapshot is discarded; the
                // finally block then queues a fresh pass.
                if (_isClosing || requestGeneration != Volatile.Read(ref _seasonArtworkGeneration))
                {
                    return;
                }

                var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in snapshot)
                {
                    // A key not seen before gives null, which never equals a joined string (even
                    // an empty series yields ""), so new keys always count as changed.
                    if (_seasonArtworkFingerprints.GetValueOrDefault(key) == value.Fingerprint)
                    {
                        continue;
                    }

                    _seasonArtworkFingerprints[key] = value.Fingerprint;
                    _librarySeriesSeasonCache[key] = value.Seasons;
                    changed.Add(key);
                }

                // Drops registrations whose host element has been garbage collected.
                _seasonArtworkSurfaces.RemoveAll(surface => !surface.Host.TryGetTarget(out _));
                // Consumes the asset-dirty flag; when it was set, every live surface refreshes
                // regardless of fingerprints.
                var refreshAll = Interlocked.Exchange(ref _seasonPosterAssetDirty, 0) != 0;
                foreach (var surface in _seasonArtworkSurfaces)
                {
                    // A surface matches only when its computed key equals a snapshot key; for
                    // example, series 1399 with language " FR " looks up "1399:fr".
                    if (refreshAll || changed.Contains(SeasonArtworkKey(surface.Initial.SeriesTmdbId, surface.Language)))
                    {
                        RefreshRegisteredSeasonArtwork(surface);
                    }
                }
                if (changed.Count > 0)
                {
                    UiPerformanceTrace.Event(
                        "SEASON_ARTWORK_COMMIT_OBSERVED",
                        $"keys={string.Join(',', changed)} targets={_seasonArtworkSurfaces.Count}");
                }
            }
            catch (OperationCanceledException) when (ApplicationStartup.Cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                UiPerformanceTrace.Event("SEASON_ARTWORK_REFRESH_FAILED", exception.ToString());
            }
            finally
            {
                // Cleared before the generation check, so the recursive call can post a new pass
                // instead of returning at the Exchange.
                Volatile.Write(ref _seasonArtworkQueued, 0);
                if (!_isClosing && requestGeneration != Volatile.Read(ref _seasonArtworkGeneration))
                {
                    QueueSeasonArtworkUpdate();
                }
            }
        }));
    }

    /// <summary>
    /// Trims and lowercases the language: (1399, " fr-FR ") gives "1399:fr-fr", and a null language
    /// gives "1399:".
    /// </summary>
    private static string SeasonArtworkKey(int seriesId, string? language)
        => $"{seriesId}:{language?.Trim().ToLowerInvariant() ?? string.Empty}";

    /// <summary>
    /// Registers the new poster grid under the selected library's language so later snapshot
    /// changes reach it.
    /// </summary>
    private FrameworkElement CreateSeasonPosterSurface(TmdbSeriesSeasonMetadata season, double width, double height)
    {
        var surface = (Grid)CreateSeriesImage(
            ResolveLibrarySeasonPosterPath(season),
            width,
            height,
            $"S{season.SeasonNumber}");
        RegisterSeasonArtworkSurface(surface, season, _selectedMediaLibrary?.Language, width, height);
        return surface;
    }

    private void RegisterSeasonArtworkSurface(FrameworkElement host, TmdbSeriesSeasonMetadata season,
        string? language, double width, double height, TmdbMediaMetadata? metadata = null)
    {
        // Prunes dead weak references only when the count is a multiple of 64 (64, 128, …),
        // limiting growth without scanning on every add.
        if (_seasonArtworkSurfaces.Count >= 64 && _seasonArtworkSurfaces.Count % 64 == 0)
        {
            _seasonArtworkSurfaces.RemoveAll(surface => !surface.Host.TryGetTarget(out _));
        }
        var registration = new SeasonArtworkSurface(new(host), season, language, width, height, metadata);
        _seasonArtworkSurfaces.Add(registration);
        // RefreshRegisteredSeasonArtwork ignores hidden hosts, so a host that becomes visible is
        // checked again; the version comparison makes this cheap when nothing changed.
        host.IsVisibleChanged += (_, args) =>
        {
            if (Equals(args.NewValue, true))
            {
                RefreshRegisteredSeasonArtwork(registration);
            }
        };
        // Seeds the rendered key with what was drawn at creation, so the first refresh returns
        // early unless the path or file changed. Border hosts were drawn from the metadata poster,
        // so its path is used for them.
        host.SetValue(RenderedSeasonPosterKeyProperty, SeasonPosterVersion(
            season,
            host is Border ? metadata?.PosterLocalPath : ResolveLibrarySeasonPosterPath(season, language)));
        if (host.IsVisible)
        {
            RefreshRegisteredSeasonArtwork(registration);
        }
    }

    private void RegisterSeasonMetadataPoster(Border host, TmdbMediaMetadata metadata,
        MediaLibraryData? library, double width, double height, LibraryHomeMediaEntry? home = null)
    {
        // A home entry selected as a season supplies the number; otherwise the metadata's season
        // number counts only when it has no episode number, so episode posters are never
        // registered.
        var seasonNumber = home?.SelectionKind == LibrarySelectionKind.Season
            ? home.SeasonNumber
            : metadata?.EpisodeNumber is null ? metadata?.SeasonNumber : null;
        var seriesId = home is { SeriesTmdbId: > 0 } ? home.SeriesTmdbId : metadata?.SeriesTmdbId ?? 0;
        // Season 0 passes; a missing or negative season, or a non-positive series id, is not
        // tracked.
        if (seriesId <= 0 || seasonNumber is null or < 0)
        {
            return;
        }
        // Placeholder season whose poster is the metadata's current one, used as the fallback
        // until the cache holds this season.
        var season = new TmdbSeriesSeasonMetadata
        {
            SeriesTmdbId = seriesId,
            SeasonNumber = seasonNumber.Value,
            PosterLocalPath = metadata?.PosterLocalPath,
            IsPosterUserEdited = false
        };
        RegisterSeasonArtworkSurface(host, season, library?.Language ?? _selectedMediaLibrary?.Language,
            width, height, metadata);
    }

    private void RefreshRegisteredSeasonArtwork(SeasonArtworkSurface surface)
    {
        if (!surface.Host.TryGetTarget(out var host) || !host.IsVisible || _isClosing)
        {
            return;
        }
        var key = SeasonArtworkKey(surface.Initial.SeriesTmdbId, surface.Language);
        // Falls back to the registered season when the series is not cached or the season is
        // absent from it.
        var current = _librarySeriesSeasonCache.GetValueOrDefault(key)?.FirstOrDefault(item =>
                          item.SeasonNumber == surface.Initial.SeasonNumber)
                      ?? surface.Initial;
        RefreshSeasonPosterSurface(host, current, surface.Language, surface.Width, surface.Height);
        if (surface.Metadata is not null)
        {
            // Writes the resolved path back into the metadata object so it matches what the border
            // now shows.
            surface.Metadata.PosterLocalPath = ResolveLibrarySeasonPosterPath(current, surface.Language);
        }
    }

    /// <summary>
    /// The version changes when the path, last-write ticks or size changes, so a poster overwritten
    /// at the same path still refreshes. A missing or unreadable file gives ":0:0".
    /// </summary>
    private static string SeasonPosterVersion(TmdbSeriesSeasonMetadata season, string? poster)
    {
        long lastWrite = 0;
        long length = 0;
        try
        {
            if (!string.IsNullOrWhiteSpace(poster))
            {
                var file = new FileInfo(poster);
                if (file.Exists)
                {
                    lastWrite = file.LastWriteTimeUtc.Ticks;
                    length = file.Length;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return $"SeasonPoster:{season.SeriesTmdbId}:{season.SeasonNumber}:{poster}:{lastWrite}:{length}";
    }

    private void RefreshSeasonPosterSurface(FrameworkElement host, TmdbSeriesSeasonMetadata season,
        string? language, double width, double height)
    {
        var poster = ResolveLibrarySeasonPosterPath(season, language);
        var version = SeasonPosterVersion(season, poster);
        // An unchanged version means the correct image is already shown, so no reload is queued.
        if (Equals(host.GetValue(RenderedSeasonPosterKeyProperty), version))
        {
            return;
        }

        host.SetValue(RenderedSeasonPosterKeyProperty, version);
        if (!string.IsNullOrWhiteSpace(poster))
        {
            // The cached image for this path may hold the old bytes, so it is invalidated before
            // reloading.
            _artworkCache.Invalidate(poster);
        }
        if (host is Grid posterGrid)
        {
            // Grid hosts also get the series poster path, passed alongside the season poster.
            QueueLibraryImageLoad(posterGrid, poster, GetAvailableSeriesPosterPath(season.SeriesTmdbId), width, height);
        }
        else if (host is Border posterBorder)
        {
            QueueLibraryBorderImageLoad(posterBorder, poster, GetLibraryDecodePixelWidth(width),
                Stretch.UniformToFill, new(0));
        }
        UiPerformanceTrace.Event(
            "SEASON_POSTER_UI_UPDATED",
            $"series={season.SeriesTmdbId} season={season.SeasonNumber} source={season.PosterSource} manual={season.HasManualPoster} expected={season.PosterRemotePath} key={version}");
    }

    /// <summary>
    /// Prefers the queued target, then the in-flight target, then the player time clamped at zero,
    /// so position reads reflect a seek before the player reaches it.
    /// </summary>
    private long SeekAwarePlaybackPosition =>
        _pendingSeekTarget ?? _inFlightSeek?.Target ?? Math.Max(0L, _mediaPlayer.Time);

    private void TrySendPendingSeek()
    {
        // At most one seek is in flight; a new one goes out only after a commit is requested and
        // the previous one is settled.
        if (!_seekCommitRequested || _pendingSeekTarget is not { } target || _inFlightSeek is not null)
        {
            return;
        }
        // A pending seek for media the player no longer has loaded is stale, so all seek state is
        // dropped.
        if (_isClosing || _currentIndex < 0 || _currentMedia is not { } media
            || !MediaLocationsMatch(media.Location, _mediaPlayer.LoadedLocation))
        {
            ClearSeekContinuity();
            return;
        }

        _pendingSeekTarget = null;
        _seekCommitRequested = false;
        // A target equal to the current time is consumed without sending a command.
        if (target == _mediaPlayer.Time)
        {
            return;
        }
        // Records the player's seek sequence before sending, so confirmation can require a restart
        // event newer than this one.
        var request = new InFlightSeek(media, target, _mediaPlayer.NativeSeekSequence, Environment.TickCount64);
        _inFlightSeek = request;
        AttachVideoOutput();
        if (!_mediaPlayer.TrySeekTo(TimeSpan.FromMilliseconds(target)))
        {
            // A rejected command clears the in-flight slot so later seeks are not blocked.
            _inFlightSeek = null;
            ReportUnconfirmedSeek("command_rejected", request);
        }
    }

    private void AdvanceSeekConfirmation()
    {
        // Each call either settles the in-flight seek (confirmed or timed out) or leaves it in
        // place for a later call.
        var seek = _inFlightSeek;
        if (seek is null)
        {
            return;
        }
        if (!ReferenceEquals(seek.Media, _currentMedia) || !MediaLocationsMatch(seek.Media.Location, _mediaPlayer.LoadedLocation))
        {
            ClearSeekContinuity();
            return;
        }

        var timeReached = Math.Abs(_mediaPlayer.Time - seek.Target) <= SeekTargetToleranceMs;
        var restart = _mediaPlayer.LatestSeekRestart;
        // Needs a restart event newer than the sent sequence for the same location, plus either
        // player time or restart position within SeekTargetToleranceMs of the target; for a 60000
        // ms target, a restart reported at 60000 confirms it.
        var confirmed = restart is not null
                        && restart.Sequence > seek.NativeSequence
                        && MediaLocationsMatch(seek.Media.Location, restart.Location)
                        && (timeReached || restart.Position is { } position
                            && Math.Abs(position - seek.Target) <= SeekTargetToleranceMs);
        // Gives up waiting 5000 ms after sending.
        var timedOut = Environment.TickCount64 - seek.SentAt >= 5000L;
        if (!confirmed && !timedOut)
        {
            return;
        }

        _inFlightSeek = null;
        // A timeout is reported only if the player never reached the target and no newer seek is
        // queued to supersede it.
        if (!confirmed && !timeReached && _pendingSeekTarget is null)
        {
            ReportUnconfirmedSeek("confirmation_timeout", seek);
        }
        // Sends any seek queued while this one was in flight.
        TrySendPendingSeek();
    }

    private void ClearSeekContinuity()
    {
        // Stopping the commit timer keeps it from committing a target after the state is cleared.
        _seekCommitTimer?.Stop();
        _pendingSeekTarget = null;
        _inFlightSeek = null;
        _seekCommitRequested = false;
    }

    private void ReportUnconfirmedSeek(string reason, InFlightSeek request)
    {
        // Drops an unreturned chapter-skip-previous action only when it owns this exact seek
        // request.
        if (_chapterSkipPreviousAction is { Returned: false } action && ReferenceEquals(action.Seek, request))
        {
            _chapterSkipPreviousAction = null;
        }
        PlayerDiagnosticLog.Enqueue(false,
            $"PLAYER_SEEK_UNCONFIRMED reason={reason} target_ms={request.Target} actual_ms={_mediaPlayer.Time} "
            + $"elapsed_ms={Environment.TickCount64 - request.SentAt}");
        ShowToast(LocalizationService.Get("Le saut de lecture n’a pas pu être confirmé."));
    }

    private void InitializeSeriesCollectionFilter()
    {
        try
        {
            // Watches every metadata JSON file recursively for name and content changes.
            _collectionWatcher = new FileSystemWatcher(StorageRootService.MetadataRoot, "*.json")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };
            _collectionWatcher.Changed += (_, e) => CollectionFileChanged(e.FullPath);
            _collectionWatcher.Created += (_, e) => CollectionFileChanged(e.FullPath);
            _collectionWatcher.Deleted += (_, e) => CollectionFileChanged(e.FullPath);
            _collectionWatcher.Renamed += (_, e) =>
            {
                // A rename affects both paths, so both are reported.
                CollectionFileChanged(e.OldFullPath);
                CollectionFileChanged(e.FullPath);
            };
            // A watcher error may mean lost events, so it queues a full invalidation with id 0.
            _collectionWatcher.Error += (_, _) => QueueCollectionFactsChanged(0);
            _collectionWatcher.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Without the watcher the filter still works but gets no file-driven updates.
            UiPerformanceTrace.Event("COLLECTION_WATCH_FAILED", exception.ToString());
        }

        Closed += (_, _) =>
        {
            // Stops file events and cancels outstanding collection work when the window closes.
            _collectionWatcher?.Dispose();
            _collectionCancellation?.Cancel();
        };
    }

    private void QueueCollectionFactsChanged(int seriesId)
    {
        if (_isClosing || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // The concurrent dictionary serves as a set of dirty ids; one posted dispatcher pass
        // drains them all.
        _collectionDirtyIds[seriesId] = 0;
        if (Interlocked.Exchange(ref _collectionRefreshQueued, 1) != 0)
        {
            return;
        }
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Reset before draining, so ids arriving from now on can queue another pass.
            Interlocked.Exchange(ref _collectionRefreshQueued, 0);
            var ids = _collectionDirtyIds.Keys.ToHashSet();
            foreach (var id in ids)
            {
                // Removes only the copied ids, so ids added concurrently stay for the next pass.
                _collectionDirtyIds.TryRemove(id, out _);
            }
            // A full invalidation refreshes counts only for the series open in the detail view,
            // when it has a positive id; otherwise each dirty id is refreshed.
            foreach (var id in ids.Contains(0)
                         ? new[] { GetSeriesTmdbId(_libraryDetailMetadata) }.Where(seriesTmdbId => seriesTmdbId > 0)
                         : ids)
            {
                RefreshOfficialSeriesCountsAsync(id);
            }
            foreach (var pending in _collectionGroups.Values)
            {
                // Removes cached groups containing any file of a dirty series, or every group on a
                // full invalidation.
                foreach (var stale in pending.Where(pair => ids.Contains(0) || pair.Value.Files.Any(file => ids.Contains(file.SeriesId))).Select(pair => pair.Key).ToArray())
                {
                    pending.Remove(stale);
                }
            }
            // Bumps the revision and discards rendered snapshots of the incomplete-collection
            // filter so the next render rebuilds them.
            _collectionRevision++;
            foreach (var snapshot in _libraryRenderedSnapshots.Where(pair => pair.Value.FilterKey == IncompleteCollectionFilter)
                         .Select(pair => pair.Key).ToArray())
            {
                _libraryRenderedSnapshots.Remove(snapshot);
            }
            if (HasActiveVideoPlayback)
            {
                // Rendering waits while video plays; the flag records that a render was skipped.
                _collectionRenderDeferredForPlayback = true;
            }
            // Re-renders immediately only when the incomplete-collection filter is showing on the
            // library home, keeping the scroll position.
            if (!_isClosing && !HasActiveVideoPlayback && _isLibraryHomeVisible && CurrentLibraryStatusFilterKey() == IncompleteCollectionFilter)
            {
                RenderFilteredLibraryItems(preserveScrollPosition: true);
            }
        });
    }

    private void InvalidateSeriesCollectionPaths(IReadOnlyCollection<string> paths)
    {
        // Null or empty input does nothing.
        if (paths is null || paths.Count <= 0)
        {
            return;
        }
        if (_selectedMediaLibrary is not null && _collectionGroups.TryGetValue(_selectedMediaLibrary, out var pending))
        {
            // Paths compare case-insensitively, and only the selected library's cached groups are
            // pruned.
            var changed = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var stale in pending.Where(pair => pair.Value.Files.Any(file => changed.Contains(file.Path)))
                         .Select(pair => pair.Key).ToArray())
            {
                pending.Remove(stale);
            }
        }
        // Cleared whether or not a library is selected, so the collection file input is rebuilt
        // next time.
        _collectionFilesInput = null;
    }
}
