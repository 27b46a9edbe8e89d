/*
 * Lets the user change how a locally stored series is grouped into seasons and episodes, saves the
 * approved options per series key, and keeps per-episode details in step with those options.
 * AdaptSeriesOrganizationAsync runs the dialog flow: analysis, optional manual setup,
 * confirmation, then a save that fails instead of overwriting when the series changed.
 * RecheckSeriesOrganizationAsync repeats that flow with a refreshed analysis. After a save,
 * QueueOrganizationDetailsSync starts one cancellable job per key running
 * RunOrganizationDetailsAsync, which skips the sync when cached details already match, and
 * QueueOrganizationDetailsRefresh redraws visible cards and the playing item. Retired details are
 * cleaned when a job ends and when an adaptation is cancelled, with disk work sent through the
 * background scheduler.
 */
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// With cancel set, analysis and dialogs are skipped and null options are saved for the key;
    /// otherwise analysis, dialogs and TrackApprovedOrganizationAsync produce the options. The
    /// store entry read at the start is the expected value for both the change check and
    /// SaveIfCurrent, so a series that changed meanwhile is reported rather than overwritten.
    /// </summary>
    private async Task AdaptSeriesOrganizationAsync(
        string path,
        MediaLibraryData library,
        TmdbMediaMetadata metadata,
        bool cancel = false)
    {
        // Only one adaptation runs at a time; a request that arrives while one is open is dropped,
        // not queued.
        if (_isClosing || _seriesOrganizationBusy) return;

        string? key = SeriesOrganizationKey(path, metadata, library);
        // Without a key there is nothing to save against, so the request ends silently.
        if (key == null) return;

        // Set only after the early returns, so the finally below always clears it.
        _seriesOrganizationBusy = true;
        try
        {
            SeriesOrganizationSource[] sources = GetLocalSeriesEntries(GetSeriesTmdbId(metadata), path, library)
                .Select(OrganizationSource)
                .ToArray();
            SeriesOrganizationOptions? expected = SeriesOrganizationStore.Get(key);
            SeriesOrganizationOptions? options = null;
            if (!cancel)
            {
                SeriesOrganizationOptions? current = expected;
                SeriesOrganizationPlan plan = await AnalyzeSeriesOrganizationAsync(
                    sources,
                    library,
                    current);
                if (_isClosing) return;
                // Offered only when nothing is saved yet and the analysis finds the files
                // consistent. The dialog closes itself after 5 seconds, and choosing "Revérifier"
                // runs RecheckSeriesOrganizationAsync, which still runs under the busy flag and
                // the exception handling of this method.
                if (current == null && SeriesOrganization.IsAlreadyOrganized(sources, plan))
                {
                    UiPerformanceTrace.Event(
                        "SERIES_ORGANIZATION_ALREADY_COHERENT",
                        $"files={sources.Length} source=verified_tmdb_structure saved=false");
                    ConfirmCloseDialog already = new(
                        "Organisation de la série",
                        "Cette série semble déjà bien organisée.",
                        "Il ne semble pas nécessaire de faire une adaptation.",
                        "Revérifier",
                        false,
                        false,
                        false,
                        true);
                    already.EnableAutoDismiss(5, "Fermer");
                    if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(already, this)) == true
                        && !_isClosing)
                    {
                        await RecheckSeriesOrganizationAsync(path, library, metadata);
                    }
                    return;
                }
                // An analysis error first asks whether to configure manually, then opens the setup
                // dialog seeded with a plan built without options. The plan is rebuilt from the
                // options the user chose, and declining either dialog ends the flow with nothing
                // saved.
                if (plan.Error != null)
                {
                    ConfirmCloseDialog review = new(
                        "Vérifier l’adaptation",
                        "Des points sont à vérifier.",
                        LocalizationService.Get(plan.Error),
                        "Configurer manuellement",
                        false,
                        false,
                        false,
                        true);
                    if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(review, this) == true) != true)
                        return;

                    SeriesOrganizationDialog dialog = new(SeriesOrganization.Build(sources, null));
                    if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this) == true) != true)
                        return;
                    plan = SeriesOrganization.Build(sources, dialog.Options);
                }
                // The rebuilt plan can still carry an error, which is only shown as a toast.
                if (plan.Error != null)
                {
                    ShowToast(LocalizationService.Get(plan.Error));
                    return;
                }

                // Confirmation is requested only when the plan has warnings; a plan without
                // warnings goes straight to tracking and saving.
                if (plan.Warnings.Length != 0)
                {
                    ConfirmCloseDialog confirmation = new(
                        "Vérifier l’adaptation",
                        "Organisation proposée",
                        string.Join("\n\n", plan.Warnings) + "\n\n" +
                        LocalizationService.Get("Seul l’affichage dans Quabenor change. Les fichiers, fiches TMDB et états de visionnement sont conservés."),
                        "Appliquer l’adaptation",
                        false,
                        false,
                        false,
                        true);
                    confirmation.SetStructuredDetails(SeriesOrganizationConfirmationDetails.Create(plan),
                        640d, 620d);
                    if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmation, this) == true) != true)
                        return;
                }

                options = await TrackApprovedOrganizationAsync(plan, sources, library);
            }

            // Sources are collected again after the awaits and dialogs. If the stored entry is no
            // longer the same object as the snapshot, or the two source arrays differ under
            // SequenceEqual, the plan rests on stale data and the user has to start again.
            SeriesOrganizationSource[] currentSources = GetLocalSeriesEntries(GetSeriesTmdbId(metadata), path, library)
                .Select(OrganizationSource)
                .ToArray();
            if (!ReferenceEquals(expected, SeriesOrganizationStore.Get(key))
                || !sources.SequenceEqual(currentSources))
            {
                ShowToast("La série a changé. Relancez l’adaptation pour vérifier son organisation.");
                return;
            }

            // The save runs on the disk resource at interaction priority with no cancellation
            // token. A false result from SaveIfCurrent is reported as nothing applied, and nothing
            // else follows.
            bool saved = await _backgroundTaskScheduler.Schedule(
                "series.organization.save", BackgroundWorkPriority.Interaction, BackgroundResource.Disk,
                _ => SeriesOrganizationStore.SaveIfCurrent(key, expected, options),
                cancellation: CancellationToken.None);
            if (_isClosing) return;
            if (!saved)
            {
                ShowToast("L’organisation n’a pas pu être enregistrée. Aucune modification n’a été appliquée.");
                return;
            }
            // Cancelling queues cleanup of the stored details; applying starts a non-quiet sync of
            // episode details for the new options.
            if (cancel) QueueOrganizationDetailsCleanup(key);
            else QueueOrganizationDetailsSync(key, path, library, GetSeriesTmdbId(metadata), quiet: false);
            // Clears the cached series projections and bumps both generation counters. The details
            // page is rebuilt only when it shows this library and its path resolves to the same
            // key.
            _localSeriesProjections.Clear();
            _librarySeriesDetailGeneration++;
            _librarySeriesEpisodeGeneration++;
            if (ReferenceEquals(_selectedMediaLibrary, library)
                && _libraryDetailMediaPath is string visiblePath
                && SeriesOrganizationKey(visiblePath, _libraryDetailMetadata, library) == key)
            {
                _libraryDetailEpisodesBySeason.Clear();
                ShowLibraryMediaDetailsCore(visiblePath, _libraryDetailMetadata);
            }
            UiPerformanceTrace.Event(
                "SERIES_ORGANIZATION_APPLIED",
                $"active={!cancel} files={sources.Length}");
            ShowToast(cancel
                ? "L’adaptation de la série a été annulée."
                : "L’organisation de la série a été adaptée.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or InvalidOperationException
            or SqliteException
            or HttpRequestException
            or System.Text.Json.JsonException)
        {
            // Only the listed exception types become a trace event and a toast; cancellation is
            // ignored silently, and any other exception reaches the caller.
            UiPerformanceTrace.Event("SERIES_ORGANIZATION_FAILED", ex.GetType().Name);
            ShowToast("L’adaptation est indisponible. Aucune fiche ni aucun fichier n’a été modifié.");
        }
        finally
        {
            _seriesOrganizationBusy = false;
        }
    }

    /// <summary>
    /// Runs a refreshed analysis against the stored options and always shows the confirmation, even
    /// without warnings. Unlike the main flow, it does not compare the source list again before
    /// saving; the conflict check rests only on SaveIfCurrent with the options read here. The key
    /// is used as non-null, which holds when AdaptSeriesOrganizationAsync calls it after its own
    /// key check.
    /// </summary>
    private async Task RecheckSeriesOrganizationAsync(
        string path,
        MediaLibraryData library,
        TmdbMediaMetadata metadata)
    {
        SeriesOrganizationSource[] sources = GetLocalSeriesEntries(GetSeriesTmdbId(metadata), path, library)
            .Select(OrganizationSource)
            .ToArray();
        SeriesOrganizationOptions? current = SeriesOrganizationStore.Get(
            SeriesOrganizationKey(path, metadata, library)!);
        SeriesOrganizationPlan plan = await AnalyzeSeriesOrganizationAsync(sources, library, current, refresh: true);
        if (_isClosing) return;
        if (plan.Error != null)
        {
            ShowToast(LocalizationService.Get(plan.Error));
            return;
        }
        ConfirmCloseDialog confirmation = new(
            "Vérifier l’adaptation",
            "Organisation proposée",
            string.Join("\n\n", plan.Warnings) + "\n\n" +
            LocalizationService.Get("Seul l’affichage dans Quabenor change. Les fichiers, fiches TMDB et états de visionnement sont conservés."),
            "Appliquer l’adaptation",
            false,
            false,
            false,
            true);
        confirmation.SetStructuredDetails(SeriesOrganizationConfirmationDetails.Create(plan),
            640d, 620d);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(confirmation, this) == true) != true) return;
        SeriesOrganizationOptions options = await TrackApprovedOrganizationAsync(plan, sources, library);
        if (_isClosing) return;
        // On success this mirrors the main flow: a non-quiet details sync, cleared projections,
        // bumped generations, and a redraw when the visible series resolves to the same key.
        if (await _backgroundTaskScheduler.Schedule(
            "series.organization.save", BackgroundWorkPriority.Interaction, BackgroundResource.Disk,
            _ => SeriesOrganizationStore.SaveIfCurrent(SeriesOrganizationKey(path, metadata, library)!, current, options),
            cancellation: CancellationToken.None))
        {
            QueueOrganizationDetailsSync(SeriesOrganizationKey(path, metadata, library)!, path, library,
                GetSeriesTmdbId(metadata));
            _localSeriesProjections.Clear();
            _librarySeriesDetailGeneration++;
            _librarySeriesEpisodeGeneration++;
            if (ReferenceEquals(_selectedMediaLibrary, library)
                && _libraryDetailMediaPath is string visiblePath
                && SeriesOrganizationKey(visiblePath, _libraryDetailMetadata, library)
                    == SeriesOrganizationKey(path, metadata, library))
            {
                _libraryDetailEpisodesBySeason.Clear();
                ShowLibraryMediaDetailsCore(visiblePath, _libraryDetailMetadata);
            }
            ShowToast("L’organisation de la série a été adaptée.");
        }
        else
            ShowToast("L’organisation n’a pas pu être enregistrée. Aucune modification n’a été appliquée.");
    }

    /// <summary>
    /// Rebuilds the cached episode cards of every season already loaded, iterating a snapshot of
    /// the keys so the dictionary can be written inside the loop. It then redraws the selected
    /// season's episodes when that page is visible, or the season cards otherwise.
    /// </summary>
    private void RefreshOrganizedSeriesCards(int seriesId)
    {
        foreach (int number in _libraryDetailEpisodesBySeason.Keys.ToArray())
        {
            _libraryDetailEpisodesBySeason[number] = BuildCachedOfficialEpisodeCards(seriesId, number);
        }
        if (_librarySeriesEpisodesPageVisible && _librarySelectedSeasonNumber is int season)
            BuildLibrarySeriesEpisodeCards(seriesId, season);
        else
            BuildLibrarySeriesSeasonCards();
    }

    /// <summary>
    /// Both overloads tag the work as series.organization.details and ignore the token the
    /// scheduler passes to the delegate, so cancellation comes only from the token given here.
    /// </summary>
    private Task<T> ScheduleOrganizationWork<T>(
        Func<T> action,
        BackgroundResource resource,
        BackgroundWorkPriority priority,
        CancellationToken cancellation) => _backgroundTaskScheduler.Schedule(
        "series.organization.details", priority, resource, _ => action(), cancellation: cancellation);

    private Task ScheduleOrganizationWork(
        Action action,
        BackgroundResource resource,
        BackgroundWorkPriority priority,
        CancellationToken cancellation) => _backgroundTaskScheduler.Schedule(
        "series.organization.details", priority, resource, _ => action(), cancellation: cancellation);

    /// <summary>
    /// Falls back to original at each step: no original, no library, no organization, no entry for
    /// the path (compared ignoring case), entry not adapted, no key, or no stored options. A
    /// libraryId selects the library by its index key; otherwise the library that owns the path is
    /// used.
    /// </summary>
    internal TmdbMediaMetadata? OrganizationPresentationMetadata(
        string path,
        TmdbMediaMetadata? original,
        string? libraryId = null)
    {
        MediaLibraryData? library = libraryId == null
            ? FindOwningMediaLibrary(path, null)
            : _mediaLibraries.FirstOrDefault(item => LibraryIndexStore.GetLibraryKey(item) == libraryId);
        if (original == null || library == null || !HasSeriesOrganization(path, original, library))
            return original;
        LocalSeriesEntry? entry = GetLocalSeriesEntries(GetSeriesTmdbId(original), path, library)
            .FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        if (entry?.Adapted != true
            || SeriesOrganizationKey(path, original, library) is not string key
            || SeriesOrganizationStore.Get(key) is not { } options)
            return original;
        return OrganizationDisplayMetadata(key, options, path, original, entry.SeasonNumber, entry.EpisodeNumber)
            ?? original;
    }

    private void QueueOrganizationDetailsSync(
        string key, string path, MediaLibraryData library, int seriesId, bool quiet = false, bool force = false,
        LocalSeriesEntry[]? prepared = null)
    {
        // Nothing is queued during shutdown, while safe mode disables synchronization, or when no
        // options are stored. The stored options become the owner that the job compares against
        // later.
        if (IsStartupStopping || !_safeMode.IsEnabled(SafeModeComponent.Synchronization)
            || SeriesOrganizationStore.Get(key) is not { } owner)
            return;
        // Keeps at most one job per key by cancelling and replacing any older one.
        if (_organizationDetailsJobs.Remove(key, out OrganizationDetailsJob? previous)) previous.Cancellation.Cancel();
        LocalSeriesEntry[] adapted = (prepared ?? GetLocalSeriesEntries(seriesId, path, library))
            .Where(item => item.Adapted)
            .ToArray();
        // Official episodes are keyed by (season, episode); ToDictionary throws ArgumentException
        // if the reference lists the same pair twice.
        Dictionary<(int Season, int Episode), RegularEpisode>? official = owner.Reference?.Episodes
            .ToDictionary(episode => (episode.Season, episode.Episode));
        OrganizationSyncTarget[] targets = adapted
            .Select(item =>
            {
                // With a reference, the series id comes from the organization and the season and
                // episode from the adapted numbers; without one, all three come from the file's
                // own metadata.
                int targetSeriesId = owner.Reference?.SeriesId ?? GetSeriesTmdbId(item.Metadata);
                int? season = owner.Reference != null ? item.SeasonNumber : item.Metadata.SeasonNumber;
                int? episode = owner.Reference != null ? item.EpisodeNumber : item.Metadata.EpisodeNumber;
                // The expected id is the official id at the adapted numbers. Failing that, it is
                // the file's own id when it is an episode id different from the target series, and
                // otherwise 0, meaning no id check. Example: reference series 100 with an official
                // (2, 3) entry of id 555 turns an entry adapted to S2E3 into the target (100, 2,
                // 3, 555).
                int expectedEpisodeId = official?.GetValueOrDefault((item.SeasonNumber, item.EpisodeNumber))?.TmdbId
                    ?? (item.Metadata.MediaType == "episode" && item.Metadata.TmdbId != targetSeriesId
                        ? item.Metadata.TmdbId : 0);
                // A target is dropped when it has no positive series id or lacks a non-negative
                // season or episode.
                return targetSeriesId <= 0 || season == null || season < 0 || episode == null || episode < 0
                    ? null
                    : new OrganizationSyncTarget(
                        item.Path, SeriesOrganizationDetailsStore.SourceIdentity(item.Metadata),
                        targetSeriesId, season.Value, episode.Value, expectedEpisodeId);
            })
            .Where(item => item != null)
            .Cast<OrganizationSyncTarget>()
            .ToArray();
        // The job's token is linked to the startup cancellation. The job is registered before its
        // work starts so a later call can cancel it, and its task is observed for diagnostics.
        OrganizationDetailsJob job = new(CancellationTokenSource.CreateLinkedTokenSource(ApplicationStartup.Cancellation));
        _organizationDetailsJobs[key] = job;
        job.Work = RunOrganizationDetailsAsync(key, owner, targets, library.Language, job, quiet, force);
        ApplicationStartup.ObserveDiagnosticTask(job.Work);
    }

    private async Task RunOrganizationDetailsAsync(
        string key, SeriesOrganizationOptions owner, OrganizationSyncTarget[] requested,
        string language, OrganizationDetailsJob job, bool quiet, bool force)
    {
        CancellationToken cancellation = job.Cancellation.Token;
        try
        {
            OrganizationSyncTarget[] targets;
            try
            {
                // Missing files are filtered out on the disk resource. ConfigureAwait(true)
                // returns to the calling context, where the job dictionary and toasts are used.
                targets = await ScheduleOrganizationWork(() => requested.Where(item => File.Exists(item.Path)).ToArray(),
                    BackgroundResource.Disk, BackgroundWorkPriority.Offscreen, cancellation).ConfigureAwait(true);
                var cached = SeriesOrganizationDetailsStore.Read(key, owner)
                    .ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
                // Unless forced, the sync is skipped when the store reports completeness for the
                // organization language and the cache holds exactly one entry per target. Each
                // entry must match source identity, series, season and episode, and the id too
                // when one is expected. Example: 3 existing targets with 4 cached entries fail the
                // count check, so the sync runs.
                if (await ScheduleOrganizationWork(()
                    => SeriesOrganizationDetailsStore.IsComplete(key, owner, TmdbMetadataService.OrganizationLanguage(language))
                        && targets.Length == cached.Count && targets.All(item =>
                            cached.TryGetValue(item.Path, out OrganizationEpisodeDetails? detail)
                            && detail.SourceIdentity == item.SourceIdentity
                            && detail.SeriesId == item.SeriesId
                            && detail.Season == item.Season && detail.Episode == item.Episode
                            && (item.ExpectedEpisodeId <= 0 || detail.TmdbId == item.ExpectedEpisodeId)),
                    BackgroundResource.Disk, BackgroundWorkPriority.Offscreen, cancellation).ConfigureAwait(true)
                    && !force)
                    return;
                if (!quiet) ShowToast("Synchronisation des épisodes adaptés en arrière-plan…");
                UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_SYNC_STARTED",
                    $"profile={SeriesOrganizationDetailsStore.KeyHash(key)} targets={targets.Length}");
                // The service gets QueueOrganizationDetailsRefresh as its redraw callback and
                // reports whether everything was synchronized.
                bool complete = await _tmdbMetadataService.SynchronizeOrganizationAsync(key, owner, targets, language,
                    () => QueueOrganizationDetailsRefresh(key), cancellation);
                // Effects apply only while the stored options still equal the owner, so a job
                // overtaken by a newer save leaves tracking and toasts alone. A complete sync
                // drops the key's tracking signature and queues tracking again.
                if (!IsStartupStopping && complete && SeriesOrganizationStore.Get(key) == owner)
                {
                    _organizationTrackingSignatures.Remove(key);
                    QueueOrganizationTracking(null);
                }
                if (!IsStartupStopping && SeriesOrganizationStore.Get(key) == owner && !quiet)
                    ShowToast(complete
                        ? "Les épisodes adaptés sont synchronisés."
                        : "Certains détails restent à synchroniser. La reprise se fera à la prochaine ouverture de Quabenor.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from a replacement job, a cleanup or shutdown ends silently; the
                // finally still runs.
                return;
            }
            catch (Exception ex)
            {
                // Other failures are traced with the full exception text, with a toast only when
                // not quiet and the owner is still current.
                UiPerformanceTrace.Event("SERIES_ORGANIZATION_DETAILS_SYNC_FAILED",
                    $"profile={SeriesOrganizationDetailsStore.KeyHash(key)} {ex}");
                if (!IsStartupStopping && !quiet && SeriesOrganizationStore.Get(key) == owner)
                    ShowToast("Synchronisation des épisodes adaptés interrompue. Les données reçues sont conservées pour la prochaine ouverture de Quabenor.");
            }
        }
        finally
        {
            // The registration is removed only if it is still this job, because a newer job for
            // the key may have replaced it. The token source is then disposed, and retired details
            // are cleaned unless the app is stopping.
            if (_organizationDetailsJobs.GetValueOrDefault(key) == job)
                _organizationDetailsJobs.Remove(key);
            job.Cancellation.Dispose();
            if (!IsStartupStopping) await RunOrganizationDetailsCleanupAsync(key).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Coalesces redraws per key. The first request posts a background item that marks the key
    /// pending, requests arriving while it is pending are dropped, and a second posted item clears
    /// the mark and redraws. The redraw rebuilds every loaded season of the details page when it
    /// resolves to the key, and updates the player when its item belongs to the key.
    /// </summary>
    private void QueueOrganizationDetailsRefresh(string key)
    {
        if (IsStartupStopping) return;
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (IsStartupStopping || !_organizationDetailsRefreshPending.Add(key)) return;
            _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _organizationDetailsRefreshPending.Remove(key);
                if (IsStartupStopping) return;
                _localSeriesProjections.Clear();
                if (_libraryDetailMediaPath is string visiblePath
                    && SeriesOrganizationKey(visiblePath, _libraryDetailMetadata, _selectedMediaLibrary) == key)
                {
                    foreach (int season in _libraryDetailEpisodesBySeason.Keys.ToArray())
                    {
                        int seriesId = GetSeriesTmdbId(_libraryDetailMetadata);
                        _libraryDetailEpisodesBySeason[season] = BuildCachedOfficialEpisodeCards(seriesId, season);
                        if (_librarySelectedSeasonNumber == season)
                            BuildLibrarySeriesEpisodeCards(seriesId, season);
                    }
                }
                // The playback context is resolved and applied again only when its file matches
                // the current playlist entry and that file resolves to the same key.
                if (_currentPlaybackContext is { } playing
                    && _currentIndex >= 0 && _currentIndex < Playlist.Count
                    && MediaLocationsMatch(playing.FilePath, Playlist[_currentIndex].Location)
                    && SeriesOrganizationKey(
                        playing.FilePath,
                        GetLibraryCardMetadata(playing.FilePath, FindOwningMediaLibrary(playing.FilePath, null)),
                        FindOwningMediaLibrary(playing.FilePath, null)) == key)
                {
                    PlaylistItem item = Playlist[_currentIndex];
                    ResolvePlaylistPlaybackContext(item, "organization_details_refresh");
                    ApplyPlayerPlaybackContext(item, "organization_details_refresh");
                }
            });
        });
    }

    /// <summary>
    /// Cancels any running job for the key and cleans retired details only after that job's task
    /// has ended, so cleanup does not overlap it; the redraw is queued at once.
    /// </summary>
    private void QueueOrganizationDetailsCleanup(string key)
    {
        OrganizationDetailsJob? producer = _organizationDetailsJobs.GetValueOrDefault(key);
        producer?.Cancellation.Cancel();
        ApplicationStartup.ObserveDiagnosticTask(cleanAfterProducerAsync());
        QueueOrganizationDetailsRefresh(key);
        async Task cleanAfterProducerAsync()
        {
            if (producer != null) await producer.Work.ConfigureAwait(true);
            await RunOrganizationDetailsCleanupAsync(key).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Cleanup runs at maintenance priority and stops on startup cancellation. Any other failure is
    /// only traced as deferred, so no exception reaches callers.
    /// </summary>
    private async Task RunOrganizationDetailsCleanupAsync(string key)
    {
        try
        {
            await ScheduleOrganizationWork(() => SeriesOrganizationDetailsStore.CleanRetired(key),
                BackgroundResource.Disk, BackgroundWorkPriority.Maintenance, ApplicationStartup.Cancellation)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event(
                "SERIES_ORGANIZATION_DETAILS_CLEANUP_DEFERRED",
                ex.ToString());
        }
    }
}
