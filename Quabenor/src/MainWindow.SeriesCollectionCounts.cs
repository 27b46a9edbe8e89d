// Projet : Quabenor
// Fichier : MainWindow.xaml.cs
// Rôle : définir le comportement de l’interface, les événements utilisateur ou l’affichage
// Dépend de : FusePlayer.Models, FusePlayer.Native, FusePlayer.Services, PresentationCore, System
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using Point = System.Windows.Point;

namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works out which collection groups are incomplete for the incomplete-collection filter, and
    /// keeps the official season and episode counts of series up to date.
    /// GetIncompleteCollectionGroups returns its cached set while its inputs are unchanged.
    /// Otherwise it cancels the previous run, records the new inputs, hands a snapshot of them to
    /// CollectionFilterState.ApplyCollectionFilter and queues a re-render. Official counts are
    /// loaded from the SeriesCollectionStore snapshot into _officialSeriesCounts and later
    /// refreshed per series, after structure recovery through the TMDB metadata service.
    /// _officialSeriesCountLoads and _officialSeriesCountsDirty merge overlapping refreshes of one
    /// series, and a queued flag with a generation counter merges changes to known collection
    /// definitions.
    /// </summary>
    private HashSet<string> GetIncompleteCollectionGroups(Dictionary<string, string?> groups)
    {
        // Today's date is part of the cache key checked below, so the set is recomputed when the
        // day changes even if the files and metadata are the same.
        var library = _selectedMediaLibrary;
        var day = DateOnly.FromDateTime(DateTime.Today);
        // With no selected library, or a library type the filter does not apply to, a new empty
        // set is returned and the cached set and inputs are left as they were.
        if (library is null || !LibraryDisplayFilterCatalog.AppliesToLibrary(IncompleteCollectionFilter, library.Type))
            return new HashSet<string>();
        var libraryType = library.Type;
        // A cache hit needs the very same list and dictionary instances, not equal contents, plus
        // a matching revision, library type and day; a rebuilt file list with identical entries
        // still triggers a recomputation.
        if (ReferenceEquals(_collectionFilesInput, _libraryAllFiles) && ReferenceEquals(_collectionMetadataInput, _libraryMetadataByFile) &&
            ReferenceEquals(_collectionLibraryInput, library) && _collectionLibraryTypeInput == libraryType && _collectionDay == day &&
            _collectionInputRevision == _collectionRevision)
        {
            return _incompleteCollectionGroups;
        }
        // The previous run's token source is cancelled before it is replaced, so any run still in
        // progress sees cancellation; linking to the application token also cancels the new run at
        // shutdown.
        _collectionCancellation?.Cancel();
        _collectionCancellation?.Dispose();
        _collectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(ApplicationStartup.Cancellation);
        var token = _collectionCancellation.Token;
        var generation = ++_collectionGeneration;
        // This is read before _collectionLibraryInput is overwritten below, so it is true only
        // when the last run was for this same library instance.
        var preserveDisplayed = ReferenceEquals(_collectionLibraryInput, library);
        _collectionFilesInput = _libraryAllFiles;
        _collectionMetadataInput = _libraryMetadataByFile;
        _collectionLibraryInput = library;
        _collectionLibraryTypeInput = libraryType;
        _collectionDay = day;
        _collectionInputRevision = _collectionRevision;
        // These local copies fix the inputs of this run, so the state object keeps them even if
        // the fields are reassigned by a later call.
        var revision = _collectionRevision;
        var filesInput = _libraryAllFiles;
        var metadataInput = _libraryMetadataByFile;
        // Only files with a non-null group are kept; when a file has no metadata, the series id,
        // TMDB id and association version become 0 and the media type becomes empty.
        var files = groups
            .Where(static pair => pair.Value is not null)
            .Select(pair => metadataInput.GetValueOrDefault(pair.Key) is var metadata
                ? new CollectionLocalFile(pair.Key, pair.Value ?? "", metadata is null ? 0 : GetSeriesTmdbId(metadata), metadata?.SeasonNumber,
                    metadata?.EpisodeNumber, metadata?.TmdbId ?? 0, metadata?.EpisodeAssociationVersion ?? 0, metadata?.MediaType ?? "")
                : null!)
            .ToArray();
        // The folder list is copied with ToList so the filter run does not share the selected
        // library's own list.
        var localLibrary = new MediaLibraryData { Type = library.Type, Folders = library.Folders.ToList() };
        // Group results cached for this library are reused, starting from an empty
        // case-insensitive dictionary the first time.
        var reusable = _collectionGroups.GetValueOrDefault(library) ?? new Dictionary<string, CollectionGroupCache>(StringComparer.OrdinalIgnoreCase);
        var currentGroups = new Dictionary<string, CollectionGroupCache>(reusable, StringComparer.OrdinalIgnoreCase);
        var activeGroups = groups.Values.Where(group => group is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For the same library, the groups already shown stay visible while the run works, minus
        // any that no longer exist; for example {"A","B"} with only "A" still present becomes
        // {"A"}. A different library starts from an empty set.
        _incompleteCollectionGroups = preserveDisplayed
            ? _incompleteCollectionGroups.Where(activeGroups.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The state object carries every input of this run, including the token and generation, so
        // the filter works on this snapshot rather than on the live fields.
        new CollectionFilterState { owner = this, token = token, generation = generation, revision = revision, library = library, libraryType = libraryType, day = day,
            filesInput = filesInput, metadataInput = metadataInput, files = files, localLibrary = localLibrary, reusable = reusable }.ApplyCollectionFilter();
        // The re-render is queued at Background priority, so this method returns first; the set it
        // returns is the one as it stands at that moment.
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            RenderFilteredLibraryItems(null, true));
        return _incompleteCollectionGroups;
    }

    /// <summary>
    /// Walks up from the file's folder through at most five ancestors. A name such as "Extras
    /// [1080p]" matches because a separator follows "Extras", while "Extraordinary" does not.
    /// </summary>
    private static bool CollectionHasSpecialFolder(string path)
    {
        var current = Directory.GetParent(path);
        for (var depth = 0; current is not null && depth < 5; depth++, current = current.Parent)
        {
            var value = current.Name;
            if (Regex.IsMatch(value, "^(?:OVAs?|OAVs?|Bonus|Extras?|Specials?|Spécial|Spéciaux|Speciaux|Spéciales?)(?=$|[\\s._\\-\\[(])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return true;
            // The first folder read as a season name ends the walk: season 0 gives true, and any
            // other season gives false without checking higher folders.
            if (LocalEpisodeStructure.TrySeasonName(value, out var season)) return season == 0;
        }
        return false;
    }

    private void ResumeDeferredCollectionFilter()
    {
        // Nothing happens unless a render was deferred for playback, playback has stopped and the
        // window is not closing.
        if (!_collectionRenderDeferredForPlayback || HasActiveVideoPlayback || _isClosing) return;
        // The flag is cleared even when the library home or the incomplete filter is no longer
        // shown, so no later render is pending in that case.
        _collectionRenderDeferredForPlayback = false;
        if (_isLibraryHomeVisible && CurrentLibraryStatusFilterKey() == IncompleteCollectionFilter)
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => RenderFilteredLibraryItems(null, true));
    }
    /// <summary>
    /// Nothing is queued unless the collection filter uses known definitions. Otherwise the
    /// generation is bumped on every call, but the exchange lets only one dispatcher refresh be
    /// queued at a time.
    /// </summary>
    private void QueueKnownCollectionDefinitionsChanged()
    {
        if (_isClosing || Dispatcher.HasShutdownStarted || Volatile.Read(ref _collectionUsesKnownDefinitions) == 0) return;
        Interlocked.Increment(ref _knownCollectionRefreshGeneration);
        if (Interlocked.Exchange(ref _knownCollectionRefreshQueued, 1) != 0) return;
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, async () =>
        {
            var generation = Volatile.Read(ref _knownCollectionRefreshGeneration);
            try
            {
                // Each known definition is reduced to a fingerprint on the disk resource at
                // offscreen priority, so comparisons below only need fingerprint equality.
                var latest = await _backgroundTaskScheduler.Schedule(
                    "collection.known-definitions", BackgroundWorkPriority.Offscreen, BackgroundResource.Disk,
                    _ => SeriesCollectionStore.ReadKnownDefinitions().ToDictionary(
                        pair => pair.Key, pair => SeriesCollectionStore.DefinitionFingerprint(pair.Value)),
                    cancellation: ApplicationStartup.Cancellation);
                if (_isClosing) return;
                // Ids from both the old and the new maps are compared, so an added or removed
                // definition counts as changed, because the missing side yields the default value.
                var changed = latest.Keys.Concat(_knownCollectionFingerprints.Keys).Distinct()
                    .Where(id => latest.GetValueOrDefault(id) != _knownCollectionFingerprints.GetValueOrDefault(id)).ToArray();
                // The map is replaced before the change notices go out, so the next refresh
                // compares against these fingerprints.
                _knownCollectionFingerprints = latest;
                foreach (var id in changed) QueueCollectionFactsChanged(id);
            }
            catch (OperationCanceledException) when (ApplicationStartup.Cancellation.IsCancellationRequested) { }
            catch (Exception error) { UiPerformanceTrace.Event("COLLECTION_KNOWN_STRUCTURE_REFRESH_FAILED", error.ToString()); }
            finally
            {
                // If calls came in while the read was running, the generation has moved and the
                // refresh runs again. For example, a call during the generation-1 read raises it
                // to 2 and returns, and this check then queues one more refresh.
                Volatile.Write(ref _knownCollectionRefreshQueued, 0);
                if (!_isClosing && generation != Volatile.Read(ref _knownCollectionRefreshGeneration))
                    QueueKnownCollectionDefinitionsChanged();
            }
        });
    }
    private async Task LoadOfficialSeriesCountSnapshotAsync()
    {
        try
        {
            var snapshot = await RunScheduled(SeriesCollectionStore.ReadDisplaySnapshot,
                BackgroundResource.Disk, BackgroundWorkPriority.Visible);
            // Snapshot entries overwrite counts with the same key, and entries for other series
            // are kept; cancellation is not caught here and reaches the caller.
            foreach (var pair in snapshot) _officialSeriesCounts[pair.Key] = pair.Value;
            UiPerformanceTrace.Event("SERIES_COUNTS_CHECKPOINT_LOADED",
                $"series={snapshot.Count} historical={snapshot.Values.Count(item => item.Source == "HistoricalTMDBSeasonCache")} network=false");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            UiPerformanceTrace.Event("SERIES_COUNTS_CHECKPOINT_LOAD_FAILED", error.ToString());
        }
    }
    private async Task RecoverSavedSeriesStructuresAsync()
    {
        try
        {
            var owners = (await RunScheduled(_mediaRepository.LoadSeriesStructureOwners,
                BackgroundResource.Sql, BackgroundWorkPriority.Offscreen))
                .Select(owner => (Series: owner.SeriesId, owner.MediaId, Path: owner.FilePath, Title: owner.MediaTitle)).ToArray();
            if (IsStartupStopping) return;
            var libraries = _mediaLibraries.Select(CloneMediaLibrary).ToArray();
            // Keeps owners whose file lies inside a library that can hold series. The stable sort
            // puts owners without both season and episode counts first, so missing structures are
            // recovered before ones already known.
            owners = [.. owners.Where(owner => libraries.Any(library =>
                (LibraryMediaTypePolicy.ContentKinds(library.Type) & LibraryContentKinds.Series) != 0
                && QuabenorHealthCenterService.WithinLibrary(owner.Path, library)))
                .OrderBy(owner => _officialSeriesCounts.TryGetValue(owner.Series, out var count) && count.Seasons is not null && count.Episodes is not null ? 1 : 0)];
            var incomplete = owners.Count(owner =>
                !_officialSeriesCounts.TryGetValue(owner.Series, out var count) || count.Seasons is null || count.Episodes is null || count.NeedsValidation);
            // The regression event needs at least ten owners with half or more incomplete; for
            // example, 12 owners with 6 incomplete gives 6 * 2 >= 12, so it is logged.
            if (owners.Length >= 10 && incomplete * 2 >= owners.Length)
                UiPerformanceTrace.Event("SeriesStructureMetadataRegression", $"associated={owners.Length} needing_validation_or_migration={incomplete} reason=CanonicalStructureMissingOrRejected");
            // Owners are handled one after another, with the stop check between them, so recovery
            // can end partway through the list.
            foreach (var owner in owners)
            {
                if (IsStartupStopping) return;
                var previous = _officialSeriesCounts.GetValueOrDefault(owner.Series);
                // Counts still coming from the historical season cache are migrated to a display
                // checkpoint before recovery.
                if (previous?.Source == "HistoricalTMDBSeasonCache")
                    await RunScheduled(() => SeriesCollectionStore.MigrateDisplayCheckpoint(previous), BackgroundResource.Disk, BackgroundWorkPriority.Offscreen);
                // With no stored entry, counts calculated from no data describe the series in the
                // log; they are not stored.
                var diagnostic = previous ?? SeriesOfficialCounts.Calculate(null, owner.Series);
                if (diagnostic.Seasons is null || diagnostic.Episodes is null || diagnostic.NeedsValidation)
                    UiPerformanceTrace.Event("SERIES_STRUCTURE_METADATA_STATE", $"media={owner.MediaId} series={owner.Series} library={string.Join(';', libraries.Where(library => QuabenorHealthCenterService.WithinLibrary(owner.Path, library)).Select(LibraryIndexStore.GetLibraryKey))} " +
                        $"path={owner.Path} title={owner.Title} cache_seasons={diagnostic.Seasons} cache_episodes={diagnostic.Episodes} " +
                        $"source={diagnostic.Source} db_count_columns=not_used remote_root_available={diagnostic.Source is not "Unknown" and not "HistoricalTMDBSeasonCache"} " +
                        $"reason={diagnostic.ValidationReason ?? "RemoteDetailsNeverFetched"} observed_utc={diagnostic.ObservedUtc:O}");
                // The language comes from the first library that contains the file, or is null
                // when none does.
                var language = libraries.FirstOrDefault(library => QuabenorHealthCenterService.WithinLibrary(owner.Path, library))?.Language;
                await _tmdbMetadataService.RecoverSeriesStructureAsync(owner.Series, language, BackgroundWorkPriority.Offscreen, ApplicationStartup.Cancellation);
                await RefreshOfficialSeriesCountsAsync(owner.Series);
            }
        }
        catch (OperationCanceledException) when (IsStartupStopping) { }
        catch (Exception error) { UiPerformanceTrace.Event("SERIES_STRUCTURE_RECOVERY_QUEUE_FAILED", error.ToString()); }
    }
    private async Task RecoverVisibleSeriesStructureAsync(int seriesId, string? language)
    {
        try
        {
            // In safe mode or while stopping, no recovery or refresh is started.
            if (_safeMode.IsSafeMode || IsStartupStopping) return;
            await _tmdbMetadataService.RecoverSeriesStructureAsync(
                seriesId, language, BackgroundWorkPriority.Visible, ApplicationStartup.Cancellation);
            if (!IsStartupStopping) await RefreshOfficialSeriesCountsAsync(seriesId);
        }
        catch (OperationCanceledException) when (IsStartupStopping) { }
        catch (Exception error) { UiPerformanceTrace.Event("SERIES_STRUCTURE_VISIBLE_RECOVERY_FAILED", $"series={seriesId} {error}"); }
    }

    private Task RefreshOfficialSeriesCountsAsync(int seriesId)
    {
        // Ids of zero or below are ignored, because no series can be looked up for them.
        if (seriesId <= 0 || _isClosing) return Task.CompletedTask;
        // While a load for this series is running, the series is only marked dirty and the running
        // task is returned. Its finally block then starts one more refresh, so the newest data is
        // still read.
        if (_officialSeriesCountLoads.TryGetValue(seriesId, out var active))
        {
            _officialSeriesCountsDirty.Add(seriesId);
            return active;
        }
        var load = RefreshOfficialSeriesCountsCoreAsync(seriesId);
        // A load that completes synchronously has already run its finally block and removed its
        // entry, so storing it afterward would leave a stale entry that blocks later refreshes.
        if (!load.IsCompleted) _officialSeriesCountLoads[seriesId] = load;
        return load;
    }

    private async Task RefreshOfficialSeriesCountsCoreAsync(int seriesId)
    {
        try
        {
            // The read runs at visible priority only for the series open in the detail view.
            var priority = GetSeriesTmdbId(_libraryDetailMetadata) == seriesId
                ? BackgroundWorkPriority.Visible
                : BackgroundWorkPriority.Offscreen;
            var previous = _officialSeriesCounts.GetValueOrDefault(seriesId);
            var summary = await RunScheduled(() => SeriesCollectionStore.ReadDisplay(seriesId, previous),
                BackgroundResource.Disk, priority);
            if (_isClosing) return;
            // The new summary is stored even when it equals the previous one. The labels below are
            // updated only when it differs.
            _officialSeriesCounts[seriesId] = summary;
            if (GetSeriesTmdbId(_libraryDetailMetadata) == seriesId)
            {
                var before = LibraryDetailEpisodeCountText?.Text;
                // For the trace only, this counts distinct (season, episode) pairs of regular
                // local episodes, so two files for S01E01 count once. Custom seasons and season 0
                // are left out, and adapted entries use their metadata numbering.
                var localRegularEpisodes = GetLocalSeriesEntries(seriesId, null, null)
                    .Where(static item => !item.CustomSeason && (item.Adapted ? item.Metadata.SeasonNumber : item.SeasonNumber) > 0)
                    .Select(static item => item.Adapted ? (item.Metadata.SeasonNumber, item.Metadata.EpisodeNumber) : ((int?)item.SeasonNumber, (int?)item.EpisodeNumber))
                    .Distinct().Count();
                if (previous != summary) SetLibrarySeriesEpisodeCountLabels(seriesId, visible: true);
                UiPerformanceTrace.Event("SERIES_OFFICIAL_COUNTS",
                    summary.Details + $"\nÉpisodes réguliers indexés localement (distincts) : {localRegularEpisodes}\nAvant : {before}\nAprès : {LibraryDetailEpisodeCountText?.Text}");
            }

            var pair = _libraryMetadataByFile.FirstOrDefault(pair => GetSeriesTmdbId(pair.Value) == seriesId);
            string? path = pair.Key;
            // The detail view's path takes precedence over the first matching file from the loaded
            // metadata.
            if (GetSeriesTmdbId(_libraryDetailMetadata) == seriesId && _libraryDetailMediaPath is { } detailPath) path = detailPath;
            string? title = null;
            // The repository is queried for a representative file only when no local path was
            // found and the summary reports a source mismatch.
            if (string.IsNullOrWhiteSpace(path) && summary.SourceMismatch)
            {
                var owners = _mediaLibraries.Select(CloneMediaLibrary).ToArray();
                var representative = await RunScheduled(() => _mediaRepository.FindSeriesCountRepresentative(seriesId,
                        candidate => owners.Any(library => QuabenorHealthCenterService.WithinLibrary(candidate, library)
                            && (LibraryMediaTypePolicy.ContentKinds(library.Type) & LibraryContentKinds.Series) != 0)),
                    BackgroundResource.Sql, priority);
                path = representative?.FilePath;
                title = representative?.DisplayTitle;
            }
            if (!string.IsNullOrWhiteSpace(path))
            {
                title ??= _libraryMetadataByFile.GetValueOrDefault(path)?.DisplayTitle ?? _libraryDetailMetadata?.DisplayTitle ?? "";
                await _healthCenterService.UpdateSeriesCountDiagnosticAsync(
                    summary, path, title, _mediaLibraries.Select(CloneMediaLibrary).ToArray(), priority);
            }
            else
            {
                // Without any path, the diagnostic is still updated, with an empty path, an empty
                // title and no libraries.
                await _healthCenterService.UpdateSeriesCountDiagnosticAsync(summary, "", "", [], priority);
            }
            if (summary.Seasons is null || summary.Episodes is null)
            {
                UiPerformanceTrace.Event("SERIES_STRUCTURE_UNKNOWN", $"series={seriesId} path={path} previous_seasons={previous?.Seasons} previous_episodes={previous?.Episodes} " +
                    $"persisted_or_cache_seasons={summary.Seasons} persisted_or_cache_episodes={summary.Episodes} " +
                    $"source={summary.Source} reason={summary.ValidationReason ?? "RemoteStructureUnavailable"}" + "\n" + summary.Details);
            }
        }
        catch (OperationCanceledException) when (ApplicationStartup.Cancellation.IsCancellationRequested) { }
        catch (Exception error) { UiPerformanceTrace.Event("SERIES_OFFICIAL_COUNTS_FAILED", $"series={seriesId} {error}"); }
        finally
        {
            // The entry is removed before the dirty check, so the refresh queued below starts a
            // new load instead of returning this finished task. Removing the dirty mark means
            // several calls during one load cause a single follow-up.
            _officialSeriesCountLoads.Remove(seriesId);
            if (_officialSeriesCountsDirty.Remove(seriesId) && !_isClosing)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => _ = RefreshOfficialSeriesCountsAsync(seriesId));
        }
    }
}
