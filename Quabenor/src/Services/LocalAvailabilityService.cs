/*
 * Tracks which local data is present for media items and people, and persists incremental checks
 * of whole libraries. The data covered is metadata fields, posters, backdrops, thumbnails, season
 * and episode data, and cast records. Cached per-media and per-person results sit in dictionaries
 * under _gate, each tagged with the revision it was built at. Every invalidation bumps that
 * revision, clears those caches and raises Changed: watcher events on the image and thumbnail
 * folders, repository and cache-profile events, and synchronization progress calls. EvaluateMedia
 * and EvaluatePerson build rows through DataItem, Aggregate and BuildResult, and record the files
 * and people they touched into async-local observation sets. EvaluateLibraryAsync groups files
 * into series or media units, reuses saved entries whose signatures, dirty marks and file stamps
 * are unchanged, re-evaluates the rest through the scheduler, and writes checkpoints to the
 * validation store.
 */
using FusePlayer.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;
internal sealed partial class LocalAvailabilityService
{
    /// <summary>
    /// Incremented with Interlocked for each EvaluateMediaCore run that reaches its end. A trace is
    /// written for the first 100 evaluations, every hundredth one after that, and every evaluation
    /// whose state is Error.
    /// </summary>
    private long _evaluationLogCounter;
    /// <summary>
    /// Bumped by Invalidate under _gate. A cached media or person result is served only while its
    /// stored revision equals this value. An evaluation that sees the value change between its
    /// start and its end does not store its result.
    /// </summary>
    private long _revision;
    private FileSystemWatcher? _imagesWatcher;
    private FileSystemWatcher? _thumbnailsWatcher;
    /// <summary>
    /// Written into every saved validation entry. An entry saved under another version is treated
    /// as stale, and re-evaluated, when it is incomplete or holds a Title or Metadata row that is
    /// unavailable at the source.
    /// </summary>
    internal const int LocalDataValidationVersion = 3;
    internal event Action? Changed;
    internal event Action<string>? CacheFileChanged;
    private readonly object _gate = new();
    /// <summary>
    /// Cached media results keyed by file path, case-insensitive. Each entry also keeps the episode
    /// count, normalized language and episode scope it was computed for, so PeekMedia can reject a
    /// result built for another set of episodes.
    /// </summary>
    private readonly Dictionary<string, (long Revision, int SeriesCount, DateTime Validated, string Language, string Scope, LocalAvailabilityResult Result)> _media = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cached person results keyed by person id and normalized language, under the same revision
    /// and two-minute rule as media results.
    /// </summary>
    private readonly Dictionary<(int PersonId, string Language), (long Revision, DateTime Validated, LocalAvailabilityResult Result)> _people = new();
    /// <summary>
    /// Keys of targets whose synchronization is in flight. DataItem shows such rows as
    /// Synchronizing, and BuildResult treats the whole result as synchronizing while any of its
    /// targets is listed here.
    /// </summary>
    private readonly HashSet<string> _targetSynchronizations = new(StringComparer.Ordinal);
    /// <summary>
    /// Object keys that already belong to a running targeted batch. BeginTargetedSynchronization
    /// refuses new targets for these objects until EndTargetedSynchronization releases them.
    /// </summary>
    private readonly HashSet<string> _targetObjects = new(StringComparer.Ordinal);
    /// <summary>
    /// Failure message and kind per target key, set by CompleteTargetedItem. DataItem turns such a
    /// row into Failed while it still needs work.
    /// </summary>
    private readonly Dictionary<string, (string Message, SourceFailureKind Kind)> _targetErrors = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached answers of ImageValid per path, together with the length and write time they were
    /// computed from. An entry is dropped when the watcher reports its path, and it is not trusted
    /// once the file's length or time differs.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Written, bool Valid)> _images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last problem ImageValid found for a path: invalid path, missing, empty, corrupt or
    /// unreadable. DataItem attaches it to rows whose image is not ready.
    /// </summary>
    private readonly Dictionary<string, LocalDataFileState> _imageIssues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Progress recorded by Begin and BeginBatch per media path. EvaluateMediaCore adds a
    /// Synchronizing row for the path while an entry exists, so its result reads as Synchronizing.
    /// </summary>
    private readonly Dictionary<string, (long Completed, long Total, string Stage)> _active = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last synchronization error per media path. It reaches BuildResult as the legacy error, which
    /// turns a result with missing data into Error.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last failure reason per person id. It is cleared when the repository reports the person
    /// changed or a targeted item succeeds.
    /// </summary>
    private readonly Dictionary<int, string> _actorErrors = new();
    /// <summary>
    /// Completed and replaced by each EndTargetedSynchronization, so the task read from
    /// TargetSynchronizationChanged finishes once per batch end. RunContinuationsAsynchronously
    /// keeps awaiting code from running inline while _gate is held.
    /// </summary>
    private TaskCompletionSource _targetSynchronizationChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly LocalDataValidationStore _validation = new();
    /// <summary>
    /// One single-slot semaphore per string key. The "library:key:language" keys serialize full
    /// passes over a library, and the "unit:key" keys serialize evaluation of one validation unit
    /// across passes.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _validationLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// These four maps hold the UTC ticks of the last change seen per media path, person, artifact
    /// file and series. A saved validation entry whose CheckedUtc is older than any mark it depends
    /// on is re-evaluated.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _dirtyValidationPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, long> _dirtyValidationPeople = new();
    private readonly ConcurrentDictionary<string, long> _dirtyValidationArtifacts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, long> _dirtyValidationSeries = new();
    /// <summary>
    /// When set in the current async flow, ImageValid and EvaluatePerson record into these sets the
    /// files and people an evaluation depended on. EvaluateLibraryAsync then saves them into the
    /// unit's entry.
    /// </summary>
    private readonly AsyncLocal<Dictionary<string, LocalDataArtifact>?> _artifactObservation = new();
    private readonly AsyncLocal<HashSet<int>?> _personObservation = new();
    /// <summary>
    /// Cancellation token of the unit evaluation running in this async flow. It stays default
    /// outside EvaluateLibraryAsync, which makes CheckValidationBudget do nothing.
    /// </summary>
    private readonly AsyncLocal<CancellationToken> _validationCancellation = new();
    /// <summary>
    /// Lock objects per person id and per media gate string, so concurrent evaluations of the same
    /// key run one at a time and a later caller usually finds the first caller's cached result.
    /// </summary>
    private readonly ConcurrentDictionary<int, object> _personValidationLocks = new();
    private readonly ConcurrentDictionary<string, object> _mediaValidationLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The files and people observed when a media result was computed, keyed by the same gate
    /// string as the lock. A cache hit can then still report them to an outer observer. The map is
    /// cleared whenever it reaches 2048 entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LocalDataArtifact[] Artifacts, int[] People)> _mediaObservations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files observed for each cached person result, replayed to outer observers on a cache hit.
    /// </summary>
    private readonly ConcurrentDictionary<(int PersonId, string Language), LocalDataArtifact[]> _personArtifacts = new();
    /// <summary>
    /// Library definitions stored by SetValidationLibraries, keyed by library key.
    /// RecheckAffectedLibrariesAsync walks them after targeted synchronizations.
    /// </summary>
    private readonly ConcurrentDictionary<string, MediaLibraryData> _validationLibraries = new();

    internal static LocalAvailabilityService Shared { get; } = new();

    /// <summary>
    /// Each repository event records a dirty tick before invalidating. Library validation can then
    /// tell that entries checked earlier depend on data that has since changed.
    /// </summary>
    private LocalAvailabilityService()
    {
        CacheProfileService.Changed += Invalidate;
        MediaRepository.Shared.Changed += (_, change) => InvalidateValidation(change);
        MediaRepository.Shared.PersonChanged += id =>
        {
            // Any stored failure for the person is dropped, so the next evaluation reflects the
            // changed record rather than the old error.
            _dirtyValidationPeople[id] = DateTime.UtcNow.Ticks;
            lock (_gate) _actorErrors.Remove(id);
            Invalidate();
        };
        MediaRepository.Shared.SeriesChanged += id =>
        {
            _dirtyValidationSeries[id] = DateTime.UtcNow.Ticks;
            Invalidate();
        };
        // Watchers are created once here. EnsureWatchingCurrentCache replaces them when the
        // storage directories move.
        Watch(QuabenorStoragePaths.ImagesDirectory, ref _imagesWatcher);
        Watch(QuabenorStoragePaths.ThumbnailsDirectory, ref _thumbnailsWatcher);
    }
    /// <summary>
    /// Creates the directory if needed, then watches it recursively for file name, size and
    /// write-time changes. Each event invalidates the affected path, and a rename invalidates both
    /// the old and the new name. A watcher error may mean events were lost, so everything is
    /// invalidated. If setup fails with an IO or access error, the watcher stays null and the
    /// failure is only traced.
    /// </summary>
    private void Watch(string directory, ref FileSystemWatcher? watcher)
    {
        try
        {
            // Creating the directory first lets the FileSystemWatcher constructor succeed on a
            // fresh cache folder, since it rejects a directory that does not exist.
            Directory.CreateDirectory(directory);
            watcher = new FileSystemWatcher(directory)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            watcher.Changed += (_, e) => InvalidateFile(e.FullPath);
            watcher.Created += (_, e) => InvalidateFile(e.FullPath);
            watcher.Deleted += (_, e) => InvalidateFile(e.FullPath);
            watcher.Renamed += (_, e) =>
            {
                InvalidateFile(e.OldFullPath);
                InvalidateFile(e.FullPath);
            };
            watcher.Error += (_, e) =>
            {
                BackgroundSchedulerTrace.Event("LOCAL_DATA_ERROR", "watcher=" + directory + " error=" + e.GetException().Message);
                Invalidate();
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BackgroundSchedulerTrace.Event("LOCAL_DATA_ERROR", "watcher=" + directory + " error=" + ex.Message);
        }
    }
    /// <summary>
    /// The storage paths are read on every call, so a moved cache folder is detected here. When the
    /// images folder changes, its watcher is rebuilt and image validity, media and person caches
    /// are cleared. When the thumbnails folder changes, only the media cache is cleared after the
    /// rebuild.
    /// </summary>
    private void EnsureWatchingCurrentCache()
    {
        lock (_gate)
        {
            var images = QuabenorStoragePaths.ImagesDirectory;
            if (!string.Equals(_imagesWatcher?.Path, images, StringComparison.OrdinalIgnoreCase))
            {
                _imagesWatcher?.Dispose();
                _imagesWatcher = null;
                Watch(images, ref _imagesWatcher);
                _images.Clear();
                _media.Clear();
                _people.Clear();
            }
            var thumbnails = QuabenorStoragePaths.ThumbnailsDirectory;
            if (!string.Equals(_thumbnailsWatcher?.Path, thumbnails, StringComparison.OrdinalIgnoreCase))
            {
                _thumbnailsWatcher?.Dispose();
                _thumbnailsWatcher = null;
                Watch(thumbnails, ref _thumbnailsWatcher);
                _media.Clear();
            }
        }
    }
    /// <summary>
    /// Paths ending in .tmp are ignored, so changes to temporary files never invalidate anything.
    /// Any other path gets a dirty tick for library validation, loses its cached validity, triggers
    /// a full invalidation and is passed to CacheFileChanged listeners.
    /// </summary>
    private void InvalidateFile(string path)
    {
        if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return;
        _dirtyValidationArtifacts[path] = DateTime.UtcNow.Ticks;
        lock (_gate) _images.Remove(path);
        Invalidate();
        CacheFileChanged?.Invoke(path);
    }
    /// <summary>
    /// Bumps the revision and clears both result caches under the lock. Changed is raised after the
    /// lock is released, so handlers that evaluate again do not run while _gate is held.
    /// </summary>
    internal void Invalidate()
    {
        lock (_gate)
        {
            _revision++;
            _media.Clear();
            _people.Clear();
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// A hit needs the same revision, an age under two minutes, and a match for every filter given;
    /// a null filter accepts any stored value. Example: an entry stored for 12 episodes misses when
    /// called with seriesCount 0 but hits when seriesCount is null.
    /// </summary>
    internal LocalAvailabilityResult? PeekMedia(string path, int? seriesCount = null, string? language = null, string? scope = null)
    {
        lock (_gate) return _media.TryGetValue(path, out var e) && e.Revision == _revision
            && (language is null || e.Language == ValidationLanguage(language))
            && (scope is null || e.Scope == scope)
            && (seriesCount is null || e.SeriesCount == seriesCount)
            && DateTime.UtcNow - e.Validated < TimeSpan.FromMinutes(2) ? e.Result : null;
    }
    /// <summary>
    /// Same revision and two-minute rule as PeekMedia, with the language normalized the same way as
    /// the stored key.
    /// </summary>
    internal LocalAvailabilityResult? PeekPerson(int personId, string? language = null)
    {
        lock (_gate) return _people.TryGetValue((personId, TmdbPersonStore.NormalizeLanguage(TmdbMetadataService.ResolveLanguage(language))), out var e) && e.Revision == _revision
            && DateTime.UtcNow - e.Validated < TimeSpan.FromMinutes(2) ? e.Result : null;
    }

    /// <summary>
    /// Records the path's progress and invalidates, so the next media evaluation adds a
    /// Synchronizing progress row.
    /// </summary>
    internal void Begin(string path, long completed, long total, string stage)
    {
        lock (_gate) _active[path] = (completed, total, stage);
        Invalidate();
    }
    /// <summary>
    /// Every path starts at zero completed with the same total and stage.
    /// </summary>
    internal void BeginBatch(IEnumerable<string> paths, long total, string stage)
    {
        lock (_gate) foreach (var path in paths) _active[path] = (0, total, stage);
        Invalidate();
    }
    /// <summary>
    /// A null or whitespace error clears the path's stored error; any other text replaces it.
    /// </summary>
    internal void End(string path, string? error = null)
    {
        lock (_gate)
        {
            _active.Remove(path);
            if (string.IsNullOrWhiteSpace(error)) _errors.Remove(path); else _errors[path] = error;
        }
        Invalidate();
    }
    /// <summary>
    /// The single error, or its absence, is applied to every path in the batch.
    /// </summary>
    internal void EndBatch(IEnumerable<string> paths, string? error = null)
    {
        lock (_gate) foreach (var path in paths)
        {
            _active.Remove(path);
            if (string.IsNullOrWhiteSpace(error)) _errors.Remove(path); else _errors[path] = error;
        }
        Invalidate();
    }

    /// <summary>
    /// Stores the reason, which becomes the legacy error of the person's next evaluation.
    /// </summary>
    internal void RecordPersonFailure(int personId, string reason)
    {
        lock (_gate) _actorErrors[personId] = reason;
        Invalidate();
    }
    internal void ClearMediaError(string path)
    {
        lock (_gate) _errors.Remove(path);
        Invalidate();
    }
    /// <summary>
    /// Drops duplicate keys, groups targets by ObjectKey, and skips every group whose object is
    /// already being synchronized. Targets taken are registered and lose old errors. Only the
    /// returned targets should be processed and later passed to EndTargetedSynchronization.
    /// Example: A and B on object 1 and C on object 2, with object 1 busy, returns only C. Nothing
    /// is invalidated when nothing was taken.
    /// </summary>
    internal LocalAvailabilityTarget[] BeginTargetedSynchronization(IEnumerable<LocalAvailabilityTarget> targets)
    {
        LocalAvailabilityTarget[] selected;
        lock (_gate)
        {
            selected = [.. targets.DistinctBy(target => target.Key)
                .GroupBy(target => target.ObjectKey)
                .Where(group => !_targetObjects.Contains(group.Key))
                .SelectMany(group => group)];
            foreach (var target in selected)
            {
                _targetSynchronizations.Add(target.Key);
                _targetObjects.Add(target.ObjectKey);
                _targetErrors.Remove(target.Key);
            }
        }
        if (selected.Length > 0) Invalidate();
        return selected;
    }
    /// <summary>
    /// Read under the lock because the completion source is swapped at each batch end. A waiter
    /// must read this property again after it completes to wait for the next end.
    /// </summary>
    internal Task TargetSynchronizationChanged { get { lock (_gate) return _targetSynchronizationChanged.Task; } }
    /// <summary>
    /// Removes the key from the in-flight set but leaves its object registered until
    /// EndTargetedSynchronization. Success clears the target's error, the person error for its
    /// PersonId and the media error for its MediaPath. Failure stores the message and kind for
    /// DataItem.
    /// </summary>
    internal void CompleteTargetedItem(LocalAvailabilityTarget target, string? error = null,
        SourceFailureKind failureKind = SourceFailureKind.None)
    {
        lock (_gate)
        {
            _targetSynchronizations.Remove(target.Key);
            if (error is null)
            {
                _targetErrors.Remove(target.Key);
                _actorErrors.Remove(target.PersonId);
                _errors.Remove(target.MediaPath);
            }
            else _targetErrors[target.Key] = (error, failureKind);
        }
        Invalidate();
    }
    /// <summary>
    /// Releases the keys and objects of the batch. It then swaps in a new completion source before
    /// completing the old one, all inside the lock, so a waiter that wakes and reads the property
    /// gets the new task.
    /// </summary>
    internal void EndTargetedSynchronization(IEnumerable<LocalAvailabilityTarget> targets)
    {
        lock (_gate)
        {
            foreach (var target in targets)
            {
                _targetSynchronizations.Remove(target.Key);
                _targetObjects.Remove(target.ObjectKey);
            }

            var completed = _targetSynchronizationChanged;
            _targetSynchronizationChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
            completed.TrySetResult();
        }
        Invalidate();
    }
    /// <summary>
    /// Builds one row, choosing the first state that applies. The order is: Unavailable (missing
    /// and unavailable at source), Synchronized (ready, not obsolete), Stale (obsolete and known
    /// available), Failed (verified evidence reporting failure), MissingLocally (known available),
    /// then Unknown. A row still needing work with a target becomes Synchronizing while its target
    /// is in flight, or Failed with the recorded message. Example: a missing Poster row unavailable
    /// at source is Ready and Unavailable; a Title row in that case is not Ready.
    /// </summary>
    private LocalAvailabilityItem DataItem(string name, bool ready, string key, IReadOnlyDictionary<string, SourceDataEvidence>? evidence, LocalAvailabilityTarget? target, string detail = "", bool knownAvailable = false, bool obsolete = false, bool unavailableObject = false, string? resourcePath = null)
    {
        var unavailable = unavailableObject || SourceData.IsUnavailable(evidence, key);
        // An item the source does not provide cannot be stale, so its obsolete flag is cleared.
        if (unavailable) obsolete = false;
        var unavailableMissing = !ready && unavailable;
        var edited = evidence?.GetValueOrDefault(key);
        // Without a given detail, a missing row shows the failure message stored in its evidence.
        if (!ready && detail.Length == 0 && edited?.FailureMessage is { Length: > 0 } failure) detail = failure;
        var failed = SourceData.IsVerified(edited) && (edited.SynchronizationFailed || edited.Availability == SourceDataAvailability.Failed);
        var state = unavailableMissing ? SynchronizationDataState.Unavailable : ready && !obsolete ? SynchronizationDataState.Synchronized
            : obsolete && (knownAvailable || SourceData.IsAvailable(evidence, key)) ? SynchronizationDataState.Stale
            : failed ? SynchronizationDataState.Failed : knownAvailable || SourceData.IsAvailable(evidence, key) ? SynchronizationDataState.MissingLocally : SynchronizationDataState.Unknown;
        var failureKind = edited?.FailureKind ?? SourceFailureKind.None;
        // Targeted state never overrides a row that is ready and current, or one missing because
        // the source lacks it.
        lock (_gate) if (!unavailableMissing && target is not null
            && (!ready || obsolete))
            if (_targetSynchronizations.Contains(target.Key)) state = SynchronizationDataState.Synchronizing;
            else if (_targetErrors.TryGetValue(target.Key, out var error))
            {
                state = SynchronizationDataState.Failed;
                detail = error.Message;
                if (error.Kind != SourceFailureKind.None) failureKind = error.Kind;
            }
        // Title and Metadata rows stay not ready even when the source lacks them. The last
        // constructor argument flags this case.
        var unavailableTitle = target?.Field is "Title" or "Metadata";
        var issue = LocalDataFileState.None;
        // The file problem is looked up only for rows whose image is not ready.
        if (!ready && !string.IsNullOrWhiteSpace(resourcePath)) lock (_gate) issue = _imageIssues.GetValueOrDefault(resourcePath);
        // Ready is true when the row is missing only because the source lacks it (except Title or
        // Metadata rows), or when it is present and not obsolete. Source availability is reported
        // false for rows unavailable at the source.
        return new(name, unavailableMissing && !unavailableTitle || ready && !obsolete, detail, state, target,
            !unavailableMissing && (knownAvailable || SourceData.IsAvailable(evidence, key)), failureKind,
            resourcePath ?? "", issue, unavailableTitle);
    }
    /// <summary>
    /// The state and targets come from allData when given, which holds every individual row, while
    /// items is the displayed list. In EvaluateMediaCore, aggregate rows and capped copies live
    /// only in items and so never affect the state.
    /// </summary>
    private LocalAvailabilityResult BuildResult(IReadOnlyList<LocalAvailabilityItem> items, IReadOnlyList<LocalAvailabilityItem>? allData = null, string legacyError = "")
    {
        var observed = allData ?? items;
        var unknown = observed.Any(item => !item.Ready);
        var syncing = observed.Any(item => item.SynchronizationState == SynchronizationDataState.Synchronizing);
        lock (_gate) syncing |= observed.Any(item => item.Target is not null && _targetSynchronizations.Contains(item.Target.Key));
        // Complete when every observed row is ready. Otherwise Synchronizing while any row or
        // target is in flight. Failing that, the first match wins: a Failed row or legacy error
        // gives Error, then Stale, then a missing image field gives MissingImages, then missing
        // person or cast data gives PersonalDataMissing. Last, PartialReady applies when the first
        // three displayed rows are ready, which for media are association, title and synopsis;
        // otherwise MissingCoreMetadata.
        var state = !unknown ? LocalAvailabilityState.Complete
            : !syncing ? observed.Any(item => item.SynchronizationState == SynchronizationDataState.Failed) || legacyError.Length > 0 ? LocalAvailabilityState.Error
                : observed.Any(item => item.SynchronizationState == SynchronizationDataState.Stale) ? LocalAvailabilityState.Stale
                : observed.Any(item => !item.Ready && item.Target?.Field is "Portrait" or "Backdrop" or "PortraitOriginal" or
                    "PosterThumbnails" or "BackdropOriginal" or "SeasonThumbnails" or "PortraitThumbnails" or
                    "BackdropThumbnails" or "Poster" or "PosterOriginal" or "SeasonPoster" or "EpisodeStill" or "EpisodeThumbnails") ? LocalAvailabilityState.MissingImages
                : observed.Any(item => !item.Ready && (item.Target?.PersonId > 0 || item.Target?.Field == "Cast")) ? LocalAvailabilityState.PersonalDataMissing
                : items.Take(3).All(item => item.Ready) ? LocalAvailabilityState.PartialReady : LocalAvailabilityState.MissingCoreMetadata : LocalAvailabilityState.Synchronizing;
        // Targets of rows reporting CanSynchronize, one per target key.
        var recoverable = observed.Where(item => item.CanSynchronize).Select(item => item.Target!).DistinctBy(target => target.Key).ToArray();
        // Targets that need an on-demand availability check: missing rows in state Unknown, or
        // Failed rows without source-verified availability.
        var verification = observed.Where(item => !item.Ready && item.Target is not null &&
            (item.SynchronizationState == SynchronizationDataState.Unknown || (item.SynchronizationState == SynchronizationDataState.Failed && !item.SourceVerifiedAvailable)))
            .Select(item => item.Target!).DistinctBy(target => target.Key).ToArray();
        var unavailableCount = observed.Count(item => item.IsUnavailableAtSource);
        var messageParts = new List<string>();
        // User-facing message lines, joined with newlines. The legacy error is shown only while
        // something is still missing.
        if (syncing) messageParts.Add("Synchronisation ciblée en cours. Les données déjà présentes sont conservées.");
        if (legacyError.Length > 0 && unknown) messageParts.Add(legacyError);
        if (recoverable.Length > 0) messageParts.Add($"{recoverable.Length:N0} donnée(s) récupérable(s) à synchroniser.");
        if (unavailableCount > 0) messageParts.Add($"{unavailableCount:N0} élément(s) non disponible(s) à la source — ce n’est pas une erreur.");
        if (verification.Length > 0) messageParts.Add($"{verification.Length:N0} disponibilité(s) à vérifier sur demande, sans requête automatique à l’ouverture.");
        // ObservedItems keeps every observed row, so VerifyTargetAsync can find a row that was
        // left out of the displayed list.
        return new(state, items, string.Join("\n", messageParts),
            observed.Where(item => item.SynchronizationState == SynchronizationDataState.Failed && item.Target?.PersonId > 0).Select(item => item.Target!.PersonId).Distinct().ToArray(), recoverable, verification, unavailableCount,
            observed.Where(item => !item.Ready).ToArray()) { ObservedItems = observed };
    }
    /// <summary>
    /// A summary row over many child rows. Ready only when all children are ready. The detail
    /// counts children ready and available over children not unavailable. Example: five children,
    /// one unavailable and three ready gives "3 / 4 · 1 non disponible(s)". State order:
    /// Synchronizing, Failed, Stale, then all ready (Unavailable only when every child is
    /// unavailable), MissingLocally, Unknown. With no children it reads "0 / 0" and Synchronized.
    /// </summary>
    private static LocalAvailabilityItem Aggregate(string name, IReadOnlyList<LocalAvailabilityItem> children)
    {
        var unavailable = children.Count(item => item.IsUnavailableAtSource);
        var recoverableMissing = children.Count - unavailable;
        var ready = children.Count(item => item.Ready && !item.IsUnavailableAtSource);
        return new(name, children.All(item => item.Ready), $"{ready:N0} / {recoverableMissing:N0}" + (unavailable > 0 ? $" · {unavailable:N0} non disponible(s)" : ""),
            children.Any(item => item.SynchronizationState == SynchronizationDataState.Synchronizing) ? SynchronizationDataState.Synchronizing
            : children.Any(item => item.SynchronizationState == SynchronizationDataState.Failed) ? SynchronizationDataState.Failed
                : children.Any(item => item.SynchronizationState == SynchronizationDataState.Stale) ? SynchronizationDataState.Stale
            : children.All(item => item.Ready) ? recoverableMissing == 0 && unavailable > 0 ? SynchronizationDataState.Unavailable : SynchronizationDataState.Synchronized
            : children.Any(item => item.SynchronizationState == SynchronizationDataState.MissingLocally) ? SynchronizationDataState.MissingLocally : SynchronizationDataState.Unknown);
    }
    /// <summary>
    /// Serializes work per path, language and episode scope, so a second caller waits and then
    /// usually hits the cache. A hit with a stored observation replays its files and people into
    /// the caller's sets. A hit without one is discarded and recomputed so the observation becomes
    /// known. On a miss the core runs with fresh sets. The finally block restores the outer sets
    /// and merges the inner ones into them, so nested evaluations still report to outer flows.
    /// </summary>
    internal LocalAvailabilityResult EvaluateMedia(TmdbMediaMetadata? metadata, string path, string? language = null, IReadOnlyList<TmdbMediaMetadata>? seriesEpisodes = null)
    {
        var scope = MediaValidationScope(seriesEpisodes);
        var gate = $"{path}|{ValidationLanguage(language)}|{scope}";
        lock (_mediaValidationLocks.GetOrAdd(gate, _ => new()))
        {
        var artifacts = _artifactObservation.Value;
        var people = _personObservation.Value;
        // The episode count defaults to zero, matching the count EvaluateMediaCore stores with the
        // entry.
        if (PeekMedia(path, seriesEpisodes?.Count ?? 0, language, scope) is { } observed)
        {
            if (_mediaObservations.TryGetValue(gate, out var observation))
            {
                if (artifacts is not null) foreach (var artifact in observation.Artifacts) artifacts[artifact.Path] = artifact;
                people?.UnionWith(observation.People);
                return observed;
            }
            lock (_gate) _media.Remove(path);
        }
        var localArtifacts = new Dictionary<string, LocalDataArtifact>(StringComparer.OrdinalIgnoreCase);
        var localPeople = new HashSet<int>();
        // Fresh sets for this evaluation only, so the stored observation holds exactly what this
        // result depended on.
        _artifactObservation.Value = localArtifacts;
        _personObservation.Value = localPeople;
        try
        {
            var result = EvaluateMediaCore(metadata, path, language, seriesEpisodes);
            // Clearing the whole map at 2048 entries bounds its size. Later hits for evicted keys
            // recompute once to rebuild their observation.
            if (_mediaObservations.Count >= 2048) _mediaObservations.Clear();
            _mediaObservations[gate] = ([.. localArtifacts.Values], [.. localPeople]);
            return result;
        }
        finally
        {
            _artifactObservation.Value = artifacts;
            _personObservation.Value = people;
            if (artifacts is not null)
                foreach (var artifact in localArtifacts) artifacts[artifact.Key] = artifact.Value;
            if (people is not null) people.UnionWith(localPeople);
        }
        }
    }
    /// <summary>
    /// Builds rows in a fixed order: association, title, synopsis, an obsolete-metadata row, poster
    /// and backdrop with their originals and thumbnails, cast, then seasons and episodes.
    /// Individual rows go to data; items gets summaries and capped copies of rows needing
    /// attention. The state comes from BuildResult over data, and the result is cached only when no
    /// invalidation happened meanwhile.
    /// </summary>
    private LocalAvailabilityResult EvaluateMediaCore(TmdbMediaMetadata? metadata, string path, string? language, IReadOnlyList<TmdbMediaMetadata>? seriesEpisodes)
    {
        // The cache is checked again after EnsureWatchingCurrentCache, which clears it when the
        // storage folders have moved.
        EnsureWatchingCurrentCache();
        var localEpisodeCount = seriesEpisodes?.Count ?? 0;
        if (PeekMedia(path, localEpisodeCount, language, MediaValidationScope(seriesEpisodes)) is { } cached) return cached;
        // The revision is captured before any data is read. A change arriving mid-evaluation then
        // keeps this possibly outdated result out of the cache.
        long startedRevision;
        lock (_gate) startedRevision = _revision;
        var policy = CacheProfileService.Current;
        var resolvedLanguage = TmdbMetadataService.ResolveLanguage(language);
        // When the main item has no cast but some episode does, a snapshot borrows the first such
        // episode's cast, cast version and Cast evidence. SourceData is replaced with a new
        // instance built from the old one before the evidence is written into it.
        if (metadata is not null
            && (metadata.Cast?.Count ?? 0) == 0 && seriesEpisodes is { Count: > 0 }
            && seriesEpisodes.FirstOrDefault(item => (item.Cast?.Count ?? 0) > 0) is { } episodeWithCast)
        {
            metadata = metadata.CreateSynchronizationSnapshot();
            metadata.Cast = episodeWithCast.Cast;
            metadata.CastDataVersion = episodeWithCast.CastDataVersion;
            metadata.SourceData = new(metadata.SourceData ?? new());
            if (episodeWithCast.SourceData.TryGetValue("Cast", out var castEvidence))
                metadata.SourceData["Cast"] = castEvidence;
        }
        // One lookup fetches media ids for the main path and every episode path. When the main
        // path has no id, identity stays empty and none of its own rows get a target.
        var localIds = MediaRepository.Shared.FindMediaIds([path, .. (seriesEpisodes ?? []).Select(item => item.FilePath)]);
        var identity = localIds.GetValueOrDefault(path) ?? "";
        // An item counts as associated when it has a positive TmdbId or SeriesTmdbId; without
        // that, no row gets a synchronization target.
        var associated = metadata?.TmdbId > 0 || metadata?.SeriesTmdbId is > 0;
        List<LocalAvailabilityItem> items = [], data = [];
        var association = new LocalAvailabilityItem("Association TMDB", associated, associated ? "" : "Une association doit être choisie avant la synchronisation.",
            associated ? SynchronizationDataState.Synchronized : SynchronizationDataState.Unknown);
        items.Add(association); data.Add(association);
        // A row gets a target only when the item is associated, has an identity, and its field was
        // not edited by the user, so edited values are never offered for synchronization. An
        // episode synopsis counts as unavailable when the source marks the whole episode
        // unavailable. The resource path defaults to the poster or backdrop file chosen by the
        // field's prefix.
        void Add(string name, string field, string sourceKey, bool ready, bool known = false, bool obsolete = false, string detail = "", string? resourcePath = null)
        {
            var editedField = field switch
            {
                "Title" => TmdbMediaEditedFields.DisplayTitle,
                "Synopsis" => TmdbMediaEditedFields.Overview,
                "Poster" or "PosterOriginal" => TmdbMediaEditedFields.Poster,
                "Backdrop" or "BackdropOriginal" => TmdbMediaEditedFields.Backdrop,
                _ => TmdbMediaEditedFields.None,
            };
            var target = associated && identity.Length > 0
                && (editedField == TmdbMediaEditedFields.None || metadata?.UserEditedFields.HasFlag(editedField) != true)
                ? new LocalAvailabilityTarget(identity, field, resolvedLanguage, MediaPath: path) : null;
            var item = DataItem(name, ready, sourceKey, metadata?.SourceData, target, detail, known, obsolete,
                unavailableObject: metadata?.MediaType == "episode" && sourceKey == "Synopsis" &&
                    SourceData.IsUnavailable(metadata.SourceData, "Episode"),
                resourcePath: resourcePath ?? (field.StartsWith("Poster", StringComparison.Ordinal) ? metadata?.PosterLocalPath
                    : field.StartsWith("Backdrop", StringComparison.Ordinal) ? metadata?.BackdropLocalPath : null));
            items.Add(item); data.Add(item);
        }
        // The title is taken as available at the source whenever the item is associated.
        Add("Titre", "Title", "Title", !string.IsNullOrWhiteSpace(metadata?.DisplayTitle), associated);
        Add("Synopsis", "Synopsis", "Synopsis", !string.IsNullOrWhiteSpace(metadata?.Overview));
        // Metadata saved under a schema version below 6 adds a row that is ready but obsolete and
        // known available. DataItem makes it not Ready and Stale, which drives the result toward
        // Stale.
        if (metadata is not null && metadata.MetadataSchemaVersion < 6 && associated)
            Add("Métadonnées", "Metadata", "Metadata", true, true, true);
        var posterReady = ImageValid(metadata?.PosterLocalPath);
        Add("Affiche", "Poster", "Poster", posterReady);
        // The high-resolution row exists only when the base image is valid, not marked
        // unavailable, and the cache profile keeps original images.
        if (posterReady && !SourceData.IsUnavailable(metadata?.SourceData, "Poster") && policy.KeepOriginalImages)
            Add("Affiche haute résolution", "PosterOriginal", "Poster",
                TmdbMetadataService.IsPreferredArtworkVariantReady(metadata?.PosterLocalPath), true);
        // Backdrop rows, and later episode stills, exist only for the Minimum and Standard
        // profiles, or for Custom when it keeps original images.
        var backdropFiles = CacheProfileService.ActiveProfile is CacheProfile.Minimum or CacheProfile.Standard
            || (CacheProfileService.ActiveProfile == CacheProfile.Custom && policy.KeepOriginalImages);
        var backdropReady = ImageValid(metadata?.BackdropLocalPath);
        if (backdropFiles) Add("Fond", "Backdrop", "Backdrop", backdropReady);
        if (backdropReady && !SourceData.IsUnavailable(metadata?.SourceData, "Backdrop") && policy.KeepOriginalImages)
            Add("Fond haute résolution", "BackdropOriginal", "Backdrop",
                TmdbMetadataService.IsPreferredArtworkVariantReady(metadata?.BackdropLocalPath), true);
        if (posterReady && !SourceData.IsUnavailable(metadata?.SourceData, "Poster") && policy.PrepareMultipleThumbnailSizes)
        {
            // Thumbnails are ready only when at least one variant is expected and all expected
            // variants are valid; a total of zero counts as missing. The detail shows ready over
            // total.
            var thumbnails = LibraryThumbnailStore.CountPreparedVariants(metadata?.PosterLocalPath, "poster", true, ImageValid);
            Add("Miniatures d’affiche", "PosterThumbnails", "Poster", thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total, true,
                detail: $"{thumbnails.Ready} / {thumbnails.Total}", resourcePath: thumbnails.ProbablePath);
        }
        if (backdropReady && !SourceData.IsUnavailable(metadata?.SourceData, "Backdrop")
            && policy.PrepareMultipleThumbnailSizes)
        {
            var thumbnails = LibraryThumbnailStore.CountPreparedVariants(metadata?.BackdropLocalPath, "backdrop", true, ImageValid); Add("Miniatures de fond", "BackdropThumbnails", "Backdrop", thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total, true, detail: $"{thumbnails.Ready} / {thumbnails.Total}", resourcePath: thumbnails.ProbablePath);
        }
        // Cast rows appear only when the profile preloads actors. The Cast row is ready once any
        // cast data version was stored. Each distinct actor with a positive id is then evaluated
        // as a person in the resolved language.
        if (policy.ActorPreloadDepth > 0 && metadata is not null)
        {
            Add("Distribution", "Cast", "Cast", metadata.CastDataVersion > 0);
            var people = (metadata.Cast ?? []).Where(actor => actor.TmdbId > 0).DistinctBy(actor => actor.TmdbId).ToArray()
                .Select(actor =>
                {
                    var localPerson = MediaRepository.Shared.LoadPerson(actor.TmdbId, resolvedLanguage);
                    var person = localPerson?.Metadata;
                    // The cast entry's portrait is offered only when the person's own portrait is
                    // not valid. A non-null fallback makes EvaluatePerson skip its cache, both
                    // reading and storing.
                    var fallback = ImageValid(person?.ProfileLocalPath) ? null : actor.ProfileLocalPath;
                    return (actor, result: EvaluatePerson(actor.TmdbId, person, language: resolvedLanguage, fallbackPortrait: fallback));
                })
                .ToArray();
            // Rows of all actors are grouped by row name into one summary per kind. Known names
            // get plural labels and others keep their own name.
            foreach (var group in people.SelectMany(person => person.result.Items).GroupBy(item => item.Name))
                items.Add(Aggregate(group.Key switch
                {
                    "Fiche" => "Fiches d’acteurs",
                    "Portrait" => "Portraits d’acteurs",
                    "Portrait haute résolution" => "Portraits haute résolution",
                    "Miniatures du portrait" => "Miniatures de portraits",
                    "Biographie" => "Biographies",
                    "Filmographie" => "Filmographies",
                    _ => group.Key,
                }, [.. group]));
            // Every actor row goes into data with the actor's name appended. Only rows missing or
            // unavailable at the source are shown, and only while the displayed list has fewer
            // than 220 entries.
            foreach (var person in people)
            {
                data.AddRange(person.result.Items.Select(item => item with { Name = $"{item.Name} — {person.actor.Name}" }));
                foreach (var item in person.result.Items.Where(item => !item.Ready || item.IsUnavailableAtSource))
                    if (items.Count < 220) items.Add(item with { Name = $"{item.Name} — {person.actor.Name}" });
            }
        }

        // The series id comes from SeriesTmdbId, or from TmdbId for a tv item. Season and episode
        // rows are built only when it is positive and episodes were passed.
        var localTv = metadata?.SeriesTmdbId ?? (metadata?.MediaType == "tv" ? metadata.TmdbId : 0);
        if (localTv > 0 && seriesEpisodes is { Count: > 0 })
        {
            // Local seasons are the distinct non-negative season numbers of the episodes. The
            // Saisons row is always ready and shows that count twice.
            var localSeasons = seriesEpisodes.Select(item => item.SeasonNumber).Where(number => number is not null and >= 0)
                .Select(number => number!.Value).ToHashSet();
            items.Add(new("Saisons", true, $"{localSeasons.Count} / {localSeasons.Count}",
                SynchronizationDataState.Synchronized));
            // Stored seasons are kept only for local numbers that are not custom seasons. Local
            // numbers with no stored season get empty metadata, so they still get a row, which is
            // then missing its poster.
            var seasons = MediaRepository.Shared.LoadSeriesSeasons(localTv, resolvedLanguage)
                .Where(item => localSeasons.Contains(item.SeasonNumber) && !item.IsLocalCustomSeason).ToArray();
            seasons = [.. seasons, .. localSeasons.Where(number => !seasons.Any(s => s.SeasonNumber == number))
                .Select(number => new TmdbSeriesSeasonMetadata { SeasonNumber = number })];
            List<LocalAvailabilityItem> seasonPosters = [];
            foreach (var season in seasons)
            {
                // Season targets use a series:season key, so each season poster is synchronized as
                // its own object.
                var target = new LocalAvailabilityTarget($"{localTv}:{season.SeasonNumber}",
                    "SeasonPoster", resolvedLanguage, SeriesId: localTv, MediaPath: path,
                    SeasonNumber: season.SeasonNumber);
                // A season poster is ready only when the season has a poster and its file is
                // valid. Only missing or unavailable posters are shown individually; originals and
                // thumbnails follow the rules of the main images.
                var poster = DataItem($"Image saison {season.SeasonNumber}",
                    season.HasSeasonPoster && ImageValid(season.PosterLocalPath), "Poster", season.SourceData, target, resourcePath: season.PosterLocalPath);
                seasonPosters.Add(poster); data.Add(poster);
                if (!poster.Ready || poster.IsUnavailableAtSource) items.Add(poster);
                if (poster.Ready && !poster.IsUnavailableAtSource && policy.KeepOriginalImages)
                {
                    var original = DataItem($"Image haute résolution saison {season.SeasonNumber}",
                        TmdbMetadataService.IsPreferredArtworkVariantReady(season.PosterLocalPath),
                        "Poster", season.SourceData, target with { Field = "SeasonPosterOriginal" }, knownAvailable: true, resourcePath: season.PosterLocalPath);
                    data.Add(original); if (!original.Ready) items.Add(original);
                }
                if (poster.Ready && !poster.IsUnavailableAtSource && policy.PrepareMultipleThumbnailSizes)
                {
                    var thumbnails = LibraryThumbnailStore.CountPreparedVariants(season.PosterLocalPath, "poster", true, ImageValid);
                    var item = DataItem($"Miniatures saison {season.SeasonNumber}", thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total,
                        "Poster", season.SourceData, target with { Field = "SeasonThumbnails" }, $"{thumbnails.Ready} / {thumbnails.Total}", true,
                        resourcePath: thumbnails.ProbablePath);
                    data.Add(item);
                    if (!item.Ready) items.Add(item);
                }
            }
            // The summary covers season poster rows only, not their original or thumbnail rows.
            items.Add(Aggregate("Images des saisons", seasonPosters));

            List<LocalAvailabilityItem> episodeTitles = [], episodeStills = [];
            // Episodes are checked only with non-negative season and episode numbers, a positive
            // TmdbId, and no source mark saying the episode is unavailable.
            foreach (var episode in seriesEpisodes.Where(item => item.SeasonNumber is not null and >= 0
                && item.EpisodeNumber is not null and >= 0 && item.TmdbId > 0 && !SourceData.IsUnavailable(item.SourceData, "Episode")))
            {
                // An episode gets targets only when its path has a media id. The base field is
                // EpisodeTitle, and later rows copy the target with another field.
                var target = localIds.GetValueOrDefault(episode.FilePath) is { } id
                    ? new LocalAvailabilityTarget(id, "EpisodeTitle", resolvedLanguage, MediaPath: episode.FilePath)
                    : null;
                // Episode rows carry a two-digit season and episode suffix; season 1, episode 5
                // reads S01E05. Every row goes into data, and missing ones are shown while fewer
                // than 300 rows are displayed.
                void AddEpisode(string name, string field, string sourceKey, bool ready,
                    bool known = false, bool obsolete = false, string? resourcePath = null)
                {
                    var editedField = field switch
                    {
                        "Title" => TmdbMediaEditedFields.DisplayTitle,
                        "Poster" or "PosterOriginal" => TmdbMediaEditedFields.Poster,
                        "Backdrop" or "BackdropOriginal" => TmdbMediaEditedFields.Backdrop,
                        _ => TmdbMediaEditedFields.None,
                    };
                    // The None check is needed because HasFlag on a zero flag is always true;
                    // without it every unmapped field would lose its target.
                    LocalAvailabilityTarget? editTarget = episode.UserEditedFields.HasFlag(editedField) && editedField != TmdbMediaEditedFields.None ? null : target is null ? null : target with { Field = field };
                    var item = DataItem($"{name} S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}", ready, sourceKey,
                        episode.SourceData, editTarget, "", known, obsolete,
                        resourcePath: resourcePath ?? (field.StartsWith("Poster", StringComparison.Ordinal) ? episode.PosterLocalPath
                            : field.StartsWith("Backdrop", StringComparison.Ordinal) ? episode.BackdropLocalPath : null));
                    data.Add(item);
                    if (!item.Ready && items.Count < 300) items.Add(item);
                }
                AddEpisode("Titre local", "Title", "Title", !string.IsNullOrWhiteSpace(episode.DisplayTitle), true);
                if (episode.MetadataSchemaVersion < 6) AddEpisode("Métadonnées", "Metadata", "Metadata", true, true, true);
                AddEpisode("Affiche", "Poster", "Poster", ImageValid(episode.PosterLocalPath));
                if (backdropFiles) AddEpisode("Fond", "Backdrop", "Backdrop", ImageValid(episode.BackdropLocalPath));
                // The backdrop path is null when backdrops are off, and ImageValid rejects null,
                // so only valid posters and enabled backdrops get original and thumbnail rows.
                foreach (var (image, field, kind) in new[] { (episode.PosterLocalPath, "Poster", "poster"), (backdropFiles ? episode.BackdropLocalPath : null, "Backdrop", "backdrop") })
                {
                    if (!ImageValid(image)) continue;
                    if (policy.KeepOriginalImages)
                        AddEpisode("Image haute résolution", field + "Original", field,
                            TmdbMetadataService.IsPreferredArtworkVariantReady(image), true);
                    if (policy.PrepareMultipleThumbnailSizes)
                    {
                        var thumbnails = LibraryThumbnailStore.CountPreparedVariants(image, kind, true, ImageValid);
                        AddEpisode("Miniatures", field + "Thumbnails", field,
                            thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total, true, resourcePath: thumbnails.ProbablePath);
                    }
                }

                // An episode title counts only when it is non-blank and descriptive; a fallback
                // title built from the episode number counts as missing. Source availability comes
                // only from the episode's evidence.
                var title = DataItem($"Titre S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}",
                    !string.IsNullOrWhiteSpace(episode.SecondaryText) && !IsFallbackEpisodeTitle(episode), "EpisodeTitle",
                    episode.SourceData, target, knownAvailable: SourceData.IsAvailable(episode.SourceData, "EpisodeTitle"));
                episodeTitles.Add(title); data.Add(title);
                if (!title.Ready && items.Count < 280) items.Add(title);
                // A user-edited synopsis gets no target, so it is never replaced by
                // synchronization.
                var synopsisTarget = episode.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview) ? null : target is null ? null : target with { Field = "Synopsis" };
                var synopsis = DataItem($"Synopsis S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}",
                    !string.IsNullOrWhiteSpace(episode.Overview), "Synopsis", episode.SourceData,
                    synopsisTarget);
                data.Add(synopsis);
                if ((!synopsis.Ready || synopsis.IsUnavailableAtSource) && items.Count < 300) items.Add(synopsis);

                // A still counts as unavailable at the source when lookup was done, no file was
                // stored, and the evidence does not say one exists.
                if (backdropFiles)
                {
                    var still = DataItem($"Image S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}",
                        ImageValid(episode.EpisodeStillLocalPath), "EpisodeStill", episode.SourceData,
                        target is null ? null : target with { Field = "EpisodeStill" }, resourcePath: episode.EpisodeStillLocalPath,
                        unavailableObject: episode.EpisodeStillResolved && string.IsNullOrWhiteSpace(episode.EpisodeStillLocalPath)
                            && !SourceData.IsAvailable(episode.SourceData, "EpisodeStill"));
                    episodeStills.Add(still); data.Add(still);
                    // Display caps rise with each kind: titles 280, synopses 300, stills 320,
                    // originals and thumbnails 340. Later kinds can still appear when earlier ones
                    // filled their share; with 280 rows shown, 20 synopses can still be added.
                    if ((!still.Ready || still.IsUnavailableAtSource) && items.Count < 320) items.Add(still);
                    if (still.Ready && !still.IsUnavailableAtSource && policy.KeepOriginalImages)
                    {
                        var original = DataItem($"Image haute résolution S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}",
                            TmdbMetadataService.IsPreferredArtworkVariantReady(episode.EpisodeStillLocalPath),
                            "EpisodeStill", episode.SourceData, target is null ? null : target with { Field = "EpisodeStillOriginal" },
                            knownAvailable: true, resourcePath: episode.EpisodeStillLocalPath);
                        data.Add(original);
                        if (!original.Ready && items.Count < 340) items.Add(original);
                    }
                    if (still.Ready && !still.IsUnavailableAtSource && policy.PrepareMultipleThumbnailSizes)
                    {
                        var thumbnails = LibraryThumbnailStore.CountPreparedVariants(episode.EpisodeStillLocalPath, "poster", true, ImageValid);
                        var item = DataItem($"Miniatures S{episode.SeasonNumber:D2}E{episode.EpisodeNumber:D2}",
                            thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total, "EpisodeStill",
                            episode.SourceData, target is null ? null : target with { Field = "EpisodeThumbnails" },
                            $"{thumbnails.Ready} / {thumbnails.Total}", true, resourcePath: thumbnails.ProbablePath);
                        data.Add(item);
                        if (!item.Ready && items.Count < 340) items.Add(item);
                    }
                }
            }
            items.Add(Aggregate("Titres d’épisodes", episodeTitles));
            if (backdropFiles) items.Add(Aggregate("Images d’épisodes", episodeStills));
        }

        // The stored media error becomes the legacy error. A running synchronization adds a
        // not-ready Synchronizing row to data only, which makes the result Synchronizing without
        // showing the row.
        var error = "";
        lock (_gate)
        {
            if (_errors.TryGetValue(path, out var known)) error = known;
            if (_active.TryGetValue(path, out var active)) data.Add(new("Synchronisation", false,
                $"{active.Stage} {active.Completed:N0} / {active.Total:N0}", SynchronizationDataState.Synchronizing));
        }
        var result = BuildResult(items, data, error);
        // Stored only when no invalidation happened since the start, keyed with the episode count,
        // language and scope PeekMedia checks.
        lock (_gate) if (startedRevision == _revision) _media[path] = (startedRevision, localEpisodeCount, DateTime.UtcNow, ValidationLanguage(language), MediaValidationScope(seriesEpisodes), result);
        var traced = Interlocked.Increment(ref _evaluationLogCounter);
        if (traced <= 100 || traced % 100 == 0 || result.State == LocalAvailabilityState.Error) BackgroundSchedulerTrace.Event(
            "LOCAL_AVAILABILITY_EVALUATED",
            $"path={Path.GetFileName(path)} state={result.State} recoverable={result.SynchronizableCount} unavailable={result.UnavailableCount} verify={result.VerificationTargets?.Count ?? 0}");
        return result;
    }
    /// <summary>
    /// Records the person in the outer observation before anything else, so even a cache hit marks
    /// the dependency. A cached result is returned unless refresh is asked. With refresh, an entry
    /// validated at or after this call's start, stored by a caller that held the lock first, is
    /// still reused. A fallback portrait bypasses the cache. Otherwise CheckValidationBudget may
    /// abort before computing, and observed files are saved and merged like media observations.
    /// </summary>
    internal LocalAvailabilityResult EvaluatePerson(int personId, TmdbPersonMetadata? person, bool refresh = false, string? language = null, IReadOnlyDictionary<string, SourceDataEvidence>? evidence = null, string? fallbackPortrait = null)
    {
        _personObservation.Value?.Add(personId);
        var now = DateTime.UtcNow;
        var cacheKey = (personId, ValidationLanguage(language));
        lock (_personValidationLocks.GetOrAdd(personId, _ => new()))
        {
        var artifacts = _artifactObservation.Value;
        var current = fallbackPortrait is null ? PeekPerson(personId, language) : null;
        bool remembered;
        lock (_gate) remembered = _people.TryGetValue(cacheKey, out var entry) && entry.Validated >= now;
        if (current is not null && (!refresh || remembered))
        {
            if (artifacts is not null && _personArtifacts.TryGetValue(cacheKey, out var observed))
                foreach (var artifact in observed) artifacts[artifact.Path] = artifact;
            return current;
        }
        CheckValidationBudget();
        var localArtifacts = new Dictionary<string, LocalDataArtifact>(StringComparer.OrdinalIgnoreCase);
        _artifactObservation.Value = localArtifacts;
        try
        {
            var result = EvaluatePersonCore(personId, person, refresh, language, evidence, fallbackPortrait);
            _personArtifacts[cacheKey] = [.. localArtifacts.Values];
            return result;
        }
        finally
        {
            _artifactObservation.Value = artifacts;
            if (artifacts is not null) foreach (var artifact in localArtifacts) artifacts[artifact.Key] = artifact.Value;
        }
        }
    }
    /// <summary>
    /// A local image counts when the file exists, is not empty and starts like a JPEG, PNG, GIF or
    /// WebP file. The answer is kept per length and write time, the problem found is kept for the
    /// availability rows, and the file is recorded as an artifact of the evaluation under way.
    /// </summary>
    internal bool ImageValid(string? path)
    {
        // A blank path is invalid with no issue recorded and no file touched.
        if (string.IsNullOrWhiteSpace(path)) return false;
        FileInfo info;
        try
        {
            // The FileInfo constructor throws on malformed paths, so those are recorded as an
            // invalid path.
            info = new FileInfo(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or UnauthorizedAccessException)
        {
            lock (_gate) _imageIssues[path] = LocalDataFileState.InvalidPath;
            return false;
        }
        // A missing file is recorded as an issue but not stored in the validity cache, so each
        // later call checks the disk again.
        if (!info.Exists)
        {
            lock (_gate) _imageIssues[path] = LocalDataFileState.Missing;
            return false;
        }
        var observed = _artifactObservation.Value;
        // The file is recorded with its length and write ticks before the cached answer is
        // consulted, so a saved validation entry lists every image it depended on, cache hit or
        // not.
        if (observed is not null) lock (observed) observed[info.FullName] = new LocalDataArtifact(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
        // A cached answer counts only while both length and write time still match the file.
        lock (_gate)
            if (_images.TryGetValue(path, out var known) && known.Length == info.Length && known.Written == info.LastWriteTimeUtc)
                return known.Valid;
        var state = LocalDataFileState.None;
        if (info.Length == 0) state = LocalDataFileState.Empty;
        else
        {
            try
            {
                // Sharing read, write and delete keeps this check from blocking another process
                // that writes or removes the image.
                using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Up to 12 bytes are read; a short file yields fewer. JPEG, PNG and GIF need only
                // their leading bytes. WebP needs all 12, with RIFF at the start and WEBP at
                // offset 8, so a 5-byte file can pass as JPEG but never as WebP.
                Span<byte> head = stackalloc byte[12];
                var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
                var signature = head[..read];
                if (!(signature.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])
                    || signature.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G'])
                    || signature.StartsWith("GIF8"u8)
                    || read == 12 && signature[..4].SequenceEqual("RIFF"u8) && signature[8..].SequenceEqual("WEBP"u8)))
                    state = LocalDataFileState.Corrupt;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                state = LocalDataFileState.Unreadable;
            }
        }
        // The answer is cached with the length and time it was read at. A valid image loses any
        // stored issue, and an invalid one records why.
        var valid = state == LocalDataFileState.None;
        lock (_gate)
        {
            _images[path] = (info.Length, info.LastWriteTimeUtc, valid);
            if (valid) _imageIssues.Remove(path);
            else _imageIssues[path] = state;
        }
        return valid;
    }

    /// <summary>
    /// The rows of one person: the profile, the portrait (its high resolution copy and thumbnails
    /// as the cache profile asks), the biography and the filmography. The result is cached like a
    /// media's, unless a fallback portrait was given.
    /// </summary>
    private LocalAvailabilityResult EvaluatePersonCore(int personId, TmdbPersonMetadata? person, bool refresh, string? language, IReadOnlyDictionary<string, SourceDataEvidence>? evidence, string? fallbackPortrait)
    {
        EnsureWatchingCurrentCache();
        long startedRevision;
        lock (_gate) startedRevision = _revision;
        var policy = CacheProfileService.Current;
        var resolvedLanguage = TmdbMetadataService.ResolveLanguage(language);
        // Evidence passed by the caller takes precedence over the person's own source data.
        var sources = evidence ?? person?.SourceData;
        var identity = personId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        List<LocalAvailabilityItem> items = [];
        // Rows get targets only for a positive person id, keyed by the id in invariant digits.
        void Add(string name, string field, string key, bool ready, string detail = "", string? resourcePath = null, bool known = false) =>
            items.Add(DataItem(name, ready, key, sources,
                personId > 0 ? new LocalAvailabilityTarget(identity, field, resolvedLanguage, PersonId: personId) : null,
                detail, known, resourcePath: resourcePath));
        // The profile is ready when data was stored and the name is non-blank. It is known
        // available whenever a person record exists.
        Add("Fiche", "Profile", nameof(PersonProfileField.Profile), person is { DataVersion: > 0 } && !string.IsNullOrWhiteSpace(person.Name), known: person is not null);
        // The person's own portrait wins when valid, then a valid fallback. The resource path for
        // issues still points at whichever file was tried, so a broken file can be reported.
        var portrait = ImageValid(person?.ProfileLocalPath) ? person!.ProfileLocalPath
            : ImageValid(fallbackPortrait) ? fallbackPortrait : null;
        Add("Portrait", "Portrait", nameof(PersonProfileField.Portrait), portrait is not null,
            resourcePath: portrait ?? person?.ProfileLocalPath ?? fallbackPortrait, known: !string.IsNullOrWhiteSpace(person?.ProfilePath));
        if (portrait is not null && !SourceData.IsUnavailable(sources, nameof(PersonProfileField.Portrait)))
        {
            if (policy.KeepOriginalImages)
                Add("Portrait haute résolution", "PortraitOriginal", nameof(PersonProfileField.Portrait),
                    TmdbMetadataService.IsPreferredArtworkVariantReady(portrait), resourcePath: portrait, known: true);
            if (policy.PrepareMultipleThumbnailSizes)
            {
                var thumbnails = LibraryThumbnailStore.CountPreparedVariants(portrait, "person", true, ImageValid);
                Add("Miniatures du portrait", "PortraitThumbnails", nameof(PersonProfileField.Portrait),
                    thumbnails.Total > 0 && thumbnails.Ready == thumbnails.Total, $"{thumbnails.Ready} / {thumbnails.Total}",
                    thumbnails.ProbablePath, known: true);
            }
        }
        // Biography and filmography also count as ready when the record says they were cached,
        // even with no text or credits loaded.
        Add("Biographie", "Biography", "Biography", !string.IsNullOrWhiteSpace(person?.Biography) || person?.HasCachedBiography == true);
        Add("Filmographie", "Filmography", "Filmography", (person?.Credits?.Count ?? 0) > 0 || person?.HasCachedFilmography == true);
        var error = "";
        // TryGetValue leaves the error null when the person has no recorded failure, hence the
        // empty default below.
        lock (_gate) _actorErrors.TryGetValue(personId, out error);
        var result = BuildResult(items, items, error ?? "");
        var cacheKey = (personId, ValidationLanguage(language));
        // Like a media's result, it is kept only when nothing was invalidated meanwhile. A
        // fallback portrait belongs to one caller, so that result is not kept.
        lock (_gate) if (startedRevision == _revision && fallbackPortrait is null) _people[cacheKey] = (startedRevision, DateTime.UtcNow, result);
        return result;
    }

    /// <summary>
    /// Returns the files that need completion for one unit. Episode files are listed when the
    /// titles or stills summary is not ready and that episode's own title or still is missing. The
    /// representative path is added when any other row is missing or no episode qualified. Example:
    /// only titles missing on two episodes gives those two paths alone. Ordinal prefixes keep
    /// season rows such as "Image saison" counted as other missing data.
    /// </summary>
    private string[] GetCompletionPathsForUnit(string representative, IReadOnlyList<TmdbMediaMetadata> episodes, LocalAvailabilityResult result)
    {
        HashSet<string> pending = new(StringComparer.OrdinalIgnoreCase);
        var needsTitles = result.Items.Any(item => !item.Ready && item.Name == "Titres d’épisodes");
        var needsImages = result.Items.Any(item => !item.Ready && item.Name == "Images d’épisodes");
        // Episodes whose TmdbId equals the series id are skipped, as are invalid numbers and
        // episodes the source marks unavailable.
        foreach (var item in episodes.Where(item => item.SeasonNumber is not null and >= 0 && item.EpisodeNumber is not null and >= 0 && item.TmdbId > 0 && item.TmdbId != item.SeriesTmdbId && !SourceData.IsUnavailable(item.SourceData, "Episode")))
        {
            var missingTitle = needsTitles && (string.IsNullOrWhiteSpace(item.SecondaryText) || IsFallbackEpisodeTitle(item));
            // A still counts as missing when lookup never finished, or when a file is stored but
            // not valid.
            var missingImage = needsImages && (!item.EpisodeStillResolved
                || (!string.IsNullOrWhiteSpace(item.EpisodeStillLocalPath)
                    && !ImageValid(item.EpisodeStillLocalPath)));
            if ((missingTitle || missingImage) && !string.IsNullOrWhiteSpace(item.FilePath)) pending.Add(item.FilePath);
        }
        if (result.Items.Any(item => !item.Ready
            && item.Name is not ("Titres d’épisodes" or "Images d’épisodes")
            && !item.Name.StartsWith("Titre S", StringComparison.Ordinal) && !item.Name.StartsWith("Image S", StringComparison.Ordinal))
            || pending.Count == 0) pending.Add(representative);
        return [.. pending];
    }
    private static bool IsFallbackEpisodeTitle(TmdbMediaMetadata item)
        => !SourceData.HasDescriptiveEpisodeTitle(item.SecondaryText, item.EpisodeNumber);
    /// <summary>
    /// The scope is a hash of the episode paths sorted case-insensitively, so the same set gives
    /// the same scope in any order; no episodes gives one fixed scope.
    /// </summary>
    private static string MediaValidationScope(IReadOnlyList<TmdbMediaMetadata>? episodes)
        => LocalDataValidationStore.Hash(string.Join('|', (episodes ?? []).Select(e => e.FilePath).Order(StringComparer.OrdinalIgnoreCase)));
    /// <summary>
    /// Raised with a library view, and with true while checking continues, false after the final
    /// checkpoint or a failure.
    /// </summary>
    internal event Action<LocalDataValidationView, bool>? ValidationProgress;
    /// <summary>
    /// Acts only in a flow where EvaluateLibraryAsync set a cancelable token. It throws when that
    /// token is cancelled. When the current priority is at or below probable navigation and
    /// playback is active, it throws ValidationYieldToPlayback; the unit loop catches that and
    /// retries the unit after waiting for budget.
    /// </summary>
    private void CheckValidationBudget()
    {
        var cancellation = _validationCancellation.Value;
        if (!cancellation.CanBeCanceled) return;
        cancellation.ThrowIfCancellationRequested();
        if (Services.BackgroundTaskScheduler.IsAtOrBelowPriority(Services.BackgroundTaskScheduler.CurrentPriority, Services.BackgroundWorkPriority.ProbableNavigation)
            && Services.BackgroundTaskScheduler.Shared.PlaybackMode == PlaybackPriorityMode.Active) throw new ValidationYieldToPlayback();
    }

    /// <summary>
    /// Libraries are checked one at a time at offscreen priority. A library without a fast saved
    /// index is skipped. Failures other than the caller's cancellation are traced and the next
    /// library still runs.
    /// </summary>
    internal async Task RecheckSavedLibrariesAsync(IReadOnlyList<MediaLibraryData> libraries, BackgroundTaskScheduler scheduler, CancellationToken cancellation)
    {
        foreach (var library in libraries)
        {
            cancellation.ThrowIfCancellationRequested();
            await scheduler.WaitForPlaybackBudgetAsync(cancellation, BackgroundWorkPriority.Offscreen).ConfigureAwait(false);
            var files = await scheduler.Schedule("local-availability.saved-index", BackgroundWorkPriority.Offscreen,
                BackgroundResource.Sql, _ =>
                    MediaRepository.Shared.TryLoadLibraryFast(library, out var indexedFiles) ? indexedFiles : null,
                cancellation: cancellation).ConfigureAwait(false);
            if (files is null) continue;
            try
            {
                await EvaluateLibraryAsync(files, library.Language, scheduler, BackgroundWorkPriority.Offscreen, cancellation,
                    libraryKey: LibraryIndexStore.GetLibraryKey(library), libraryName: library.Name).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_STARTUP_FAILED", $"library={library.Name} error={ex}");
            }
        }
    }

    /// <summary>
    /// Loads the persisted library views into the store.
    /// </summary>
    internal void LoadValidationState() => _validation.LoadViews();
    internal LocalDataValidationView? PeekLibraryValidation(string key, string language)
        => _validation.Peek(key, ValidationLanguage(language));
    internal LocalDataMediaPreview? PeekMediaValidation(string libraryKey, string path, string language)
        => _validation.PeekMedia(libraryKey, ValidationLanguage(language), path);
    internal LocalDataValidationView[] ValidationViews => _validation.Views;
    /// <summary>
    /// Drops stored libraries absent from the new list, then stores copies of each library's file
    /// and folder lists under its key.
    /// </summary>
    internal void SetValidationLibraries(IReadOnlyList<MediaLibraryData> libraries)
    {
        var keys = libraries.Select(LibraryIndexStore.GetLibraryKey).ToHashSet();
        foreach (var key in _validationLibraries.Keys.Where(key => !keys.Contains(key))) _validationLibraries.TryRemove(key, out _);
        foreach (var library in libraries) _validationLibraries[LibraryIndexStore.GetLibraryKey(library)] = new()
        {
            Name = library.Name,
            Type = library.Type,
            Language = library.Language,
            Files = [.. library.Files],
            Folders = [.. library.Folders],
        };
    }

    /// <summary>
    /// A library is skipped unless a target's media path is in it, or a person target matches a
    /// cause of one of its incomplete units; a library with no known units counts for any person
    /// target. Affected paths are forced for re-evaluation. When none were collected, forcePaths is
    /// null and a normal incremental pass runs.
    /// </summary>
    internal async Task RecheckAffectedLibrariesAsync(IReadOnlyList<LocalAvailabilityTarget> targets,
        BackgroundTaskScheduler scheduler, CancellationToken token)
    {
        foreach (var library in _validationLibraries.Values)
        {
            token.ThrowIfCancellationRequested();
            await scheduler.WaitForPlaybackBudgetAsync(token, BackgroundWorkPriority.UserSynchronization).ConfigureAwait(false);
            var files = await scheduler.Schedule("local-data.affected-index", BackgroundWorkPriority.UserSynchronization,
                BackgroundResource.Sql, _ =>
                    MediaRepository.Shared.TryLoadLibraryFast(library, out var indexedFiles) ? indexedFiles : null,
                cancellation: token).ConfigureAwait(false);
            if (files is null) continue;
            var view = PeekLibraryValidation(LibraryIndexStore.GetLibraryKey(library), library.Language);
            if (!targets.Any(target => target.MediaPath.Length > 0
                    && files.Contains(target.MediaPath, StringComparer.OrdinalIgnoreCase))
                && !targets.Any(target => target.PersonId > 0 && (view?.IncompleteUnits is null || view.IncompleteUnits.Any(unit =>
                    unit.Causes.Any(cause => cause.Target?.PersonId == target.PersonId)))))
                continue;
            var affected = targets.Where(target => target.MediaPath.Length > 0
                    && files.Contains(target.MediaPath, StringComparer.OrdinalIgnoreCase))
                .Select(target => target.MediaPath)
                .Concat((view?.IncompleteUnits ?? []).Where(unit => unit.Causes.Any(cause
                    => targets.Any(target => target.PersonId > 0
                        && target.PersonId == cause.Target?.PersonId)))
                    .SelectMany(unit => unit.Media.Select(member => member.Path)))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            await EvaluateLibraryAsync(files, library.Language, scheduler, BackgroundWorkPriority.UserSynchronization,
                token,
                libraryKey: LibraryIndexStore.GetLibraryKey(library), libraryName: library.Name,
                forcePaths: affected.Length == 0 ? null : affected).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Resolves then normalizes the language, so every cache and store key uses one spelling per
    /// language.
    /// </summary>
    private static string ValidationLanguage(string? language) => TmdbPersonStore.NormalizeLanguage(TmdbMetadataService.ResolveLanguage(language));
    /// <summary>
    /// Progress, playlist and user-state changes are ignored as they do not affect local data.
    /// Other changes mark every listed path, the file path and the previous path dirty with one
    /// tick, skipping empty strings.
    /// </summary>
    private void InvalidateValidation(MediaRepositoryChange change)
    {
        if (change.Kind is "progress" or "playlist" || change.Kind.StartsWith("user_state:", StringComparison.Ordinal)) return;
        var now = DateTime.UtcNow.Ticks;
        foreach (var path in (change.Paths ?? []).Concat([change.FilePath, change.PreviousPath ?? ""]))
            if (path.Length > 0) _dirtyValidationPaths[path] = now;
        Invalidate();
    }
    /// <summary>
    /// A missing file is recorded as length -1 and ticks 0, the same encoding ArtifactChanged
    /// compares against.
    /// </summary>
    private void ObserveArtifact(FileInfo file)
    {
        if (_artifactObservation.Value is { } artifacts)
            artifacts[file.FullName] = new(file.FullName, file.Exists ? file.Length : -1,
                file.Exists ? file.LastWriteTimeUtc.Ticks : 0);
    }
    /// <summary>
    /// True when the file's length or write ticks differ from the saved ones, with missing files
    /// encoded as -1 and 0. Example: saved missing and still missing gives false; it now exists
    /// gives true. IO or access errors count as changed.
    /// </summary>
    private static bool ArtifactChanged(LocalDataArtifact saved)
    {
        try
        {
            var file = new FileInfo(saved.Path);
            return (file.Exists ? file.Length : -1) != saved.Length || (file.Exists ? file.LastWriteTimeUtc.Ticks : 0) != saved.WrittenTicks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
    /// <summary>
    /// Ticks of the folder's last write, 0 when it does not exist, or -1 when it cannot be read.
    /// </summary>
    private static long FolderStamp(string directory)
    {
        try { return Directory.Exists(directory) ? Directory.GetLastWriteTimeUtc(directory).Ticks : 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return -1; }
    }
    /// <summary>
    /// Paths are queried in chunks of at most 300 parameters, $p0 upward. Paths absent from the
    /// entity table get no entry. In header mode the payload columns are constant placeholders and
    /// signatures stay empty.
    /// </summary>
    private static Dictionary<string, Manifest> ReadManifest(string[] files, CancellationToken token,
        bool headersOnly = false)
    {
        Dictionary<string, Manifest> values = new(StringComparer.OrdinalIgnoreCase);
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        foreach (var group in files.Chunk(300))
        {
            token.ThrowIfCancellationRequested();
            using var command = connection.CreateCommand();
            var parameters = group.Select((_, i) => "$p" + i).ToArray();
            command.CommandText = "SELECT e.file_path,e.media_id,coalesce(mm.media_type,''),mm.series_tmdb_id,coalesce(mm.tmdb_id,0)," +
                (headersOnly ? "'',0,0,0 " : """
                       coalesce(mm.summary_payload,''),coalesce(mm.file_write_ticks,0),
                       (SELECT max(pm.updated_ticks) FROM media_cast mc JOIN person_metadata pm ON pm.person_id=mc.person_id WHERE mc.file_path=e.file_path),
                       (SELECT max(ps.verified_ticks) FROM media_cast mc JOIN person_source_data ps ON ps.person_id=mc.person_id WHERE mc.file_path=e.file_path)
                """) + " FROM media_entities e LEFT JOIN media_metadata mm ON mm.file_path=e.file_path WHERE e.file_path IN (" + string.Join(',', parameters) + ")";
            for (var i = 0; i < group.Length; i++) command.Parameters.AddWithValue(parameters[i], group[i]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The series id is the stored series id, or the item's own TMDB id for tv items,
                // and 0 otherwise.
                var seriesId = reader.IsDBNull(3)
                    ? reader.GetString(2) == "tv" ? reader.GetInt32(4) : 0 : reader.GetInt32(3);
                // The signature hashes the summary payload, the file write ticks, and the latest
                // update and verification ticks among the file's cast; missing maxima count as 0.
                // Any of these changing changes the unit signature.
                var signature = headersOnly ? "" : LocalDataValidationStore.Hash(
                    reader.GetString(5) + "|" + reader.GetInt64(6) + "|"
                    + (reader.IsDBNull(7) ? 0L : reader.GetInt64(7)) + "|"
                    + (reader.IsDBNull(8) ? 0L : reader.GetInt64(8)));
                values[reader.GetString(0)] = new(
                    reader.GetString(0), reader.GetString(1), seriesId, signature);
            }
        }
        return values;
    }
    /// <summary>
    /// Runs one validation pass over a library. It reads the manifest, groups files into units, and
    /// decides per unit whether the saved entry can be reused. The rest are re-evaluated,
    /// incomplete and erroring units first, each under its unit lock, with checkpoints written
    /// after each. With a detail path, only the unit holding that path is re-evaluated and patched
    /// into the saved view. Completion-priority passes are opportunistic: they skip the library
    /// lock and give up when another pass wrote a newer view.
    /// </summary>
    internal async Task<LibraryAvailabilityEvaluation> EvaluateLibraryAsync(IReadOnlyCollection<string> paths, string? language,
        Services.BackgroundTaskScheduler scheduler, Services.BackgroundWorkPriority priority,
        CancellationToken cancellationToken = default, Action<int, int>? progress = null, string? libraryKey = null,
        bool forceIncomplete = false, string libraryName = "", IReadOnlyCollection<string>? forcePaths = null,
        string? detailPath = null, Action<LocalAvailabilityResult?>? knownMediaResult = null)
    {
        // Work started from a completion-priority context keeps that priority, so nested passes
        // stay opportunistic.
        if (Services.BackgroundTaskScheduler.CurrentPriority == Services.BackgroundWorkPriority.LocalDataCompletion)
            priority = Services.BackgroundWorkPriority.LocalDataCompletion;
        // Paths are deduplicated and sorted, so the default library key hash is the same for any
        // input order.
        var files = paths.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        var lang = ValidationLanguage(language);
        libraryKey ??= LocalDataValidationStore.Hash(string.Join('\n', files));
        var libraryLock = _validationLocks.GetOrAdd("library:" + libraryKey + ":" + lang, _ => new(1));
        var opportunistic = priority == BackgroundWorkPriority.LocalDataCompletion;
        // Opportunistic passes do not take the library lock, and the finally block releases it
        // only for non-opportunistic passes.
        if (!opportunistic) await libraryLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var startedUtc = Stopwatch.StartNew();
        var nowStartedUtc = DateTime.UtcNow;
        // Each pass is registered as its own scheduler operation under a fresh id, so progress,
        // failure and cancellation are reported for it.
        var operation = scheduler.BeginOperation("local-validation:" + Guid.NewGuid().ToString("N"),
            "local-availability.scan", detailPath is null ? "Revérification incrémentale des données locales" : "Revérification ciblée des données locales du média", priority);
        using var presence = operation.EnterScope();
        try
        {
        await scheduler.WaitForPlaybackBudgetAsync(cancellationToken, priority).ConfigureAwait(false);
        var manifest = await scheduler.Schedule("local-availability.manifest", priority, BackgroundResource.Sql,
            _ =>
            {
                // In detail mode only headers are read for every file. Full rows with signatures
                // are then read for the detail path and, when it belongs to a series, for the
                // other members of that series.
                var headers = ReadManifest(files, _, detailPath is not null);
                if (detailPath is null) return headers;
                var series = headers.GetValueOrDefault(detailPath)?.SeriesId ?? 0;
                foreach (var pair in ReadManifest(files
                    .Where(path => string.Equals(path, detailPath, StringComparison.OrdinalIgnoreCase)
                        || series > 0 && headers.GetValueOrDefault(path)?.SeriesId == series).ToArray(), _))
                    headers[pair.Key] = pair.Value;
                return headers;
            }, cancellation: cancellationToken).ConfigureAwait(false);
        // The policy hash covers the cache profile settings, the active profile and both storage
        // directories. Changing any of them changes every unit key, so saved entries are not found
        // and units are evaluated again.
        var policy = JsonSerializer.Serialize(CacheProfileService.Current) + "|" + CacheProfileService.ActiveProfile
            + "|" + QuabenorStoragePaths.ImagesDirectory + "|" + QuabenorStoragePaths.ThumbnailsDirectory;
        policy = LocalDataValidationStore.Hash(policy);
        // Files with a positive series id share one unit per series, others form a unit per media
        // id, or per path with no manifest row. Example: three episodes of series 42 form
        // "series:42". The unit's series id comes from its first path.
        var units = files.GroupBy(path => manifest.GetValueOrDefault(path)?.SeriesId is > 0 and var id ? "series:" + id : "media:" + (manifest.GetValueOrDefault(path)?.MediaId ?? path), StringComparer.OrdinalIgnoreCase)
            .Select(group => (Key: group.Key, Paths: group.ToArray(), SeriesId: manifest.GetValueOrDefault(group.First())?.SeriesId ?? 0)).ToArray();
        // The key joins language, policy, unit key and a hash of the members' media ids, so adding
        // or removing an episode gives a different key.
        string KeyFor((string Key, string[] Paths, int SeriesId) unit) => lang + "|" + policy + "|" + unit.Key
            + "|" + LocalDataValidationStore.Hash(string.Join('\n', unit.Paths.Select(p => manifest.GetValueOrDefault(p)?.MediaId ?? p)));
        var unitKeys = units.ToDictionary(unit => unit.Key, KeyFor);
        // The stamps of both storage folders, compared with the stamp saved in the previous view.
        var currentFolders = FolderStamp(QuabenorStoragePaths.ImagesDirectory) + ":" + FolderStamp(QuabenorStoragePaths.ThumbnailsDirectory);
        Dictionary<string, long> directoryStamps = new(StringComparer.OrdinalIgnoreCase);
        // Folder stamps are cached for the length of this pass, so units sharing folders hit the
        // disk once per folder.
        long FolderStampCached(string directory) => directoryStamps.TryGetValue(directory, out var value)
            ? value : directoryStamps[directory] = FolderStamp(directory);
        // Files without a manifest row all share one fixed signature.
        string ArtifactSignature(string path) => manifest.GetValueOrDefault(path)?.Signature ?? "unassociated";
        var previous = _validation.Peek(libraryKey, lang);
        // A full pass first shows the last saved view, flagged as still checking.
        if (previous is not null && detailPath is null) ValidationProgress?.Invoke(previous, true);
        var previousMedia = (previous?.MediaPreviews ?? []).ToDictionary(item => item.Key, StringComparer.Ordinal);
        var previousUnits = (previous?.IncompleteUnits ?? []).ToDictionary(item => item.Key, StringComparer.Ordinal);
        var results = new Dictionary<string, LocalDataValidationEntry>(StringComparer.Ordinal);
        var pending = new List<(string Key, string Signature, string[] Paths, int SeriesId, LocalDataValidationEntry? Previous)>();
        var reused = 0;
        async Task CheckpointAsync(bool checking)
        {
            // Runs on the disk slot. Results are first replaced by entries that the saved view
            // reports as checked more recently. An opportunistic pass abandons the update when a
            // view newer than its start lists a different unit set. A detail pass patches its unit
            // into the complete existing view. Otherwise a snapshot is built only once every unit
            // has a result. A null view raises no progress event.
            var view = await scheduler.Schedule("local-availability.checkpoint", priority, BackgroundResource.Disk, _ => _validation.UpdateView(libraryKey, lang, current =>
            {
                foreach (var item in current?.MediaPreviews ?? Array.Empty<LocalDataMediaPreview>())
                    if (results.TryGetValue(item.Key, out var old) && item.CheckedUtc > old.CheckedUtc
                        && _validation.ReadEntry(item.Key) is { } saved)
                        results[item.Key] = saved;
                if (opportunistic
                    && current?.MediaPreviews is { } checkpointItems
                    && current.CheckedUtc > nowStartedUtc
                    && !checkpointItems.Select(item => item.Key).ToHashSet(StringComparer.Ordinal)
                        .SetEquals(unitKeys.Values))
                    return null!;
                if (detailPath is not null && (current ?? previous) is { MediaPreviews: not null, IncompleteUnits: not null } complete
                    && results.Values.FirstOrDefault(entry => entry.Paths.Contains(detailPath, StringComparer.OrdinalIgnoreCase)) is { } updated)
                    return LocalDataCompleteness.UpdateKnownUnit(complete, updated);
                return results.Count != units.Length ? null!
                    : LocalDataCompleteness.Snapshot(libraryKey, lang, libraryName, results.Values, currentFolders);
            }), cancellation: cancellationToken).ConfigureAwait(false);
            if (view is not null) ValidationProgress?.Invoke(view, checking);
        }
        foreach (var unit in units)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await scheduler.WaitForPlaybackBudgetAsync(cancellationToken, priority).ConfigureAwait(false);
            var key = unitKeys[unit.Key];
            // In detail mode, units without the detail path are carried over from the previous
            // preview as needing a recheck, or from their saved entry, and count as reused.
            if (detailPath is not null && !unit.Paths.Contains(detailPath, StringComparer.OrdinalIgnoreCase))
            {
                if (previousMedia.TryGetValue(key, out var mediaItem))
                {
                    var unitItem = previousUnits.GetValueOrDefault(key);
                    results[key] = new(key, "", LocalDataValidationVersion,
                        new(mediaItem.State, unitItem?.Causes ?? [], mediaItem.Explanation, null, null, null, 0, unitItem?.Causes),
                        unit.Paths, [], [], mediaItem.CheckedUtc, DateTime.MinValue, 0,
                        LocalDataValidationStatus.NeedsRecheck, Media: unitItem?.Media);
                }
                else if (_validation.ReadEntry(key) is { } saved) results[key] = saved;
                reused++;
                continue;
            }

            var old = _validation.ReadEntry(key);
            // Detail mode reports the saved result first, possibly null, so the caller can show it
            // while the unit is re-evaluated.
            if (detailPath is not null) knownMediaResult?.Invoke(old?.Result);
            // With forced paths, a unit holding none of them keeps its saved entry unchanged.
            if (forcePaths is not null && old is not null
                && !unit.Paths.Any(path => forcePaths.Contains(path, StringComparer.OrdinalIgnoreCase))) { results[key] = old; reused++; continue; }
            // Series units add their serialized season list to the signature, so season changes
            // also count.
            var source = unit.SeriesId > 0 ? JsonSerializer.Serialize(
                MediaRepository.Shared.LoadSeriesSeasons(unit.SeriesId, lang)) : "";
            var signature = LocalDataValidationStore.Hash(string.Join('|', unit.Paths.Select(ArtifactSignature)) + source);
            // A saved entry from another validation version is stale only when incomplete or when
            // it holds a Title or Metadata row unavailable at the source.
            var stale = old is not null && old.Version != LocalDataValidationVersion
                && (!old.Result.IsComplete || old.Result.Items.Any(item => item.IsUnavailableAtSource
                    && item.Target?.Field is "Title" or "Metadata"));
            // A recheck is needed when there is no saved entry or directory list, the entry is
            // stale, the signature changed, or a dirty mark for its paths, series, people or files
            // is newer than its CheckedUtc. Example: checked at T, poster file marked at T+1 means
            // it is rechecked.
            var watched = old is null || old.Directories is null || stale
                || old.Signature != signature
                || unit.Paths.Any(p => _dirtyValidationPaths.GetValueOrDefault(p) > old.CheckedUtc.Ticks)
                || _dirtyValidationSeries.GetValueOrDefault(unit.SeriesId) > old.CheckedUtc.Ticks
                || old.People.Any(id => _dirtyValidationPeople.GetValueOrDefault(id) > old.CheckedUtc.Ticks)
                || old.Artifacts.Any(a => _dirtyValidationArtifacts.GetValueOrDefault(a.Path) > old.CheckedUtc.Ticks);
            // Otherwise, when the storage folder stamps or any recorded directory stamp changed,
            // each saved file is compared on disk, and only a real change forces a recheck.
            if (!watched && (previous?.ArtifactDirectoryStamp != currentFolders
                || old.Directories.Any(d => FolderStampCached(d.Path) != d.WrittenTicks)))
                watched = old.Artifacts.Any(ArtifactChanged);
            // Detail mode always compares the unit's files on disk.
            if (!watched && detailPath is not null)
                watched = old.Artifacts.Any(ArtifactChanged);
            // The old entry stays in the results while the unit waits, so checkpoints still cover
            // it. Entries saved without media rows get them built from the manifest.
            if (old is not null)
                results[key] = old with
                {
                    Media = old.Media ?? [.. unit.Paths.Select(path => new LocalDataMedia(
                        manifest.GetValueOrDefault(path)?.MediaId ?? "", path,
                        Path.GetFileNameWithoutExtension(path), "", null, null))]
                };
            // Reused when nothing changed, the next check is not yet due, and neither
            // forceIncomplete on an incomplete entry nor a forced path applies.
            if (!watched && old.NextCheckUtc > DateTime.UtcNow
                && (!forceIncomplete || old.Result.IsComplete)
                && (forcePaths is null || !unit.Paths.Any(path => forcePaths.Contains(path, StringComparer.OrdinalIgnoreCase))))
            { reused++; continue; }
            pending.Add((key, signature, unit.Paths, unit.SeriesId, old));
        }
        // Incomplete or erroring units run first, then units never checked, then the rest. OrderBy
        // is stable, so order within each group is kept.
        pending = [.. pending.OrderBy(item => item.Previous?.Result.IsComplete == false
            || item.Previous?.Status == LocalDataValidationStatus.TemporaryError ? 0
            : item.Previous is not null ? 2 : 1)];
        operation.Report("Éléments à revoir", 0, pending.Count);

        var verified = 0; var corrected = 0;
        if (detailPath is null) await CheckpointAsync(true).ConfigureAwait(false);
        foreach (var item in pending)
        {
            var done = false;
            while (!done)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (opportunistic)
                    await scheduler.WaitForCompletionBudgetAsync(cancellationToken, operation.SetBudgetWait).ConfigureAwait(false);
                else
                    await scheduler.WaitForPlaybackBudgetAsync(cancellationToken, priority).ConfigureAwait(false);
                // Unit locks are shared across passes, so two passes never evaluate the same unit
                // at once.
                var unitLock = _validationLocks.GetOrAdd("unit:" + item.Key, _ => new(1));
                var fresh = await scheduler.ScheduleAsync("local-availability.unit", priority, BackgroundResource.Disk, async cancellation =>
                {
                    await unitLock.WaitAsync(cancellation).ConfigureAwait(false);
                    try
                    {
                        // Re-read under the lock. An entry saved by another pass within the last
                        // five seconds, with the same version and signature and still not due, is
                        // used as is unless the pass is forcing this unit.
                        var saved = _validation.ReadEntry(item.Key);
                        if (!forceIncomplete
                            && (forcePaths is null || !item.Paths.Any(path => forcePaths.Contains(path, StringComparer.OrdinalIgnoreCase)))
                            && saved is not null && saved.Version == LocalDataValidationVersion && saved != item.Previous
                            && saved.Signature == item.Signature && saved.NextCheckUtc > DateTime.UtcNow
                            && saved.CheckedUtc > DateTime.UtcNow.AddSeconds(-5))
                            return saved;
                        // The saved entry is marked as checking and due now, so it is picked up
                        // again when this evaluation does not finish.
                        if (saved is not null)
                            _validation.Save(saved with { Status = LocalDataValidationStatus.Checking, NextCheckUtc = DateTime.MinValue });
                        Dictionary<string, LocalDataArtifact> artifacts = new(StringComparer.OrdinalIgnoreCase);
                        HashSet<int> people = [];
                        // The check time is taken before evaluating, so a change arriving during
                        // evaluation gets a later dirty mark and triggers another recheck.
                        var checkedUtc = DateTime.UtcNow;
                        // Setting these for this flow lets ImageValid and EvaluatePerson fill the
                        // sets and lets CheckValidationBudget see the token. The finally block
                        // clears them again.
                        _validationCancellation.Value = cancellation;
                        _artifactObservation.Value = artifacts;
                        _personObservation.Value = people;
                        LocalAvailabilityResult result;
                        LocalDataMedia[] media = item.Paths.Select(path => new LocalDataMedia(
                            manifest.GetValueOrDefault(path)?.MediaId ?? "", path,
                            Path.GetFileNameWithoutExtension(path), "", null, null)).ToArray();
                        const int maximumFailures = 10;
                        var maximumRetry = TimeSpan.FromHours(1);
                        try
                        {
                            var records = MediaRepository.Shared.LoadForFiles(item.Paths);
                            media = [.. media.Select(member => records.TryGetValue(member.Path, out var record) ? member with
                            {
                                Title = record.DisplayTitle,
                                MediaType = record.MediaType,
                                SeasonNumber = record.SeasonNumber,
                                EpisodeNumber = record.EpisodeNumber,
                            } : member)];
                            // The member with the most cast entries represents the unit. Cached
                            // results for all unit paths are removed first, so EvaluateMedia
                            // recomputes and its observation is complete.
                            var metadata = records.Values.OrderByDescending(m => m.Cast?.Count ?? 0).FirstOrDefault();
                            var representative = metadata?.FilePath ?? item.Paths[0];
                            lock (_gate) foreach (var path in item.Paths) _media.Remove(path);
                            result = EvaluateMedia(metadata, representative, lang, [.. records.Values]);
                        }
                        catch (ValidationYieldToPlayback) { return null; }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Any failure other than cancellation or a yield becomes an Error
                            // result carrying the exception text, and is saved like any other
                            // result.
                            result = new(LocalAvailabilityState.Error,
                                [new("Vérification locale", false, ex.ToString(), SynchronizationDataState.Failed)], ex.ToString());
                        }
                        finally
                        {
                            _artifactObservation.Value = null;
                            _personObservation.Value = null;
                            _validationCancellation.Value = default;
                        }
                        // The failure count grows by one per consecutive error up to 10, and
                        // resets to 0 on any other result.
                        var failures = result.State == LocalAvailabilityState.Error
                            ? Math.Min(maximumFailures, (saved?.Failures ?? 0) + 1) : 0;
                        // Complete units wait 30 days when some data is unavailable at source,
                        // otherwise 7. Erroring units wait 2^failures minutes, capped at 60.
                        // Others wait 10 minutes. Example: the third failure waits 8 minutes, the
                        // sixth is capped at 60.
                        var interval = result.IsComplete ? TimeSpan.FromDays(result.UnavailableCount > 0 ? 30 : 7)
                            : failures > 0 ? TimeSpan.FromMinutes(Math.Min(maximumRetry.TotalMinutes, Math.Pow(2, failures)))
                            : TimeSpan.FromMinutes(10);
                        var status = result.IsComplete ? LocalDataValidationStatus.Current
                            : failures > 0 ? LocalDataValidationStatus.TemporaryError : LocalDataValidationStatus.NeedsRecheck;
                        // The entry saves the people and files observed, plus each file's
                        // directory with its stamp, which the folder check of later passes
                        // compares.
                        var entry = new LocalDataValidationEntry(item.Key, item.Signature, LocalDataValidationVersion, result,
                            item.Paths, [.. people],
                            [.. artifacts.Values], checkedUtc, DateTime.UtcNow + interval, failures, status,
                            [.. artifacts.Keys.Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
                                .Select(directory => new LocalDataArtifact(directory, 0, FolderStamp(directory)))], media);
                        // Checking cancellation before saving keeps a cancelled unit from writing
                        // its result.
                        cancellation.ThrowIfCancellationRequested();
                        _validation.Save(entry); return entry;
                    }
                    finally { unitLock.Release(); }
                }, cancellation: cancellationToken).ConfigureAwait(false);
                // A null result means the unit yielded to playback; the loop waits for budget
                // again and retries the same unit.
                if (fresh is null) continue;
                results[item.Key] = fresh; done = true; verified++;
                // Counts units whose completeness flipped compared with the entry seen at
                // planning.
                if (item.Previous is not null && item.Previous.Result.IsComplete != fresh.Result.IsComplete) corrected++;
            }
            progress?.Invoke(verified, pending.Count);
            operation.Report("Éléments revérifiés", verified, pending.Count);
            if (detailPath is null) await CheckpointAsync(true).ConfigureAwait(false);
        }
        // The final checkpoint marks checking as finished. A detail pass skips it only when
        // nothing was verified and a previous view exists.
        if (detailPath is null || verified > 0 || previous?.MediaPreviews is null) await CheckpointAsync(false).ConfigureAwait(false);
        // The summary comes from the saved view, or from a snapshot of the results when no view
        // was saved.
        var summary = _validation.Peek(libraryKey, lang)?.Summary
            ?? LocalDataCompleteness.Snapshot(libraryKey, lang, libraryName, results.Values,
                currentFolders).Summary;
        // Synchronization and verification targets across all units, one per key, plus the paths
        // of every incomplete unit.
        var targets = results.Values.SelectMany(e => (e.Result.SynchronizationTargets ?? [])
            .Concat(e.Result.VerificationTargets ?? [])).DistinctBy(t => t.Key).ToArray();
        var affectedPaths = results.Values.Where(e => !e.Result.IsComplete)
            .SelectMany(e => e.Paths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        BackgroundSchedulerTrace.Event("LOCAL_VALIDATION_INCREMENTAL",
            $"library={libraryKey} detail={detailPath is not null} reused={reused} verified={verified} corrected={corrected} elapsed_ms={startedUtc.ElapsedMilliseconds} remote_requests=0 complete={summary.Complete}/{summary.Total}");
        operation.Complete();
        return new(summary, affectedPaths, targets,
            detailPath is null ? null : results.Values.FirstOrDefault(entry => entry.Paths.Contains(detailPath, StringComparer.OrdinalIgnoreCase))?.Result);
        }
        catch (OperationCanceledException) { operation.Cancelled(); throw; }
        catch (Exception ex)
        {
            // Other failures are recorded on the saved library view and reported as a finished,
            // non-checking view before being rethrown.
            var current = _validation.Peek(libraryKey, lang);
            if (current is not null)
            {
                var failed = current with { LastError = ex.Message };
                _validation.Save(failed);
                ValidationProgress?.Invoke(failed, false);
            }
            operation.Fail(ex.Message);
            throw;
        }
        finally { if (!opportunistic) libraryLock.Release(); }
    }

    /// <summary>
    /// Evaluates again, on demand, the object behind one target and returns the row carrying that
    /// target key, or null when none matches. Persons are evaluated with refresh; media results are
    /// removed from the cache first so they are recomputed.
    /// </summary>
    internal Task<LocalAvailabilityItem?> VerifyTargetAsync(LocalAvailabilityTarget target,
        BackgroundTaskScheduler scheduler, CancellationToken token)
        => scheduler.Schedule("local-data.verify-field", BackgroundWorkPriority.UserSynchronization,
            BackgroundResource.Disk, _ =>
            {
                LocalAvailabilityResult result;
                if (target.PersonId > 0)
                    result = EvaluatePerson(target.PersonId,
                        MediaRepository.Shared.LoadPerson(target.PersonId, target.Language)?.Metadata, refresh: true,
                        target.Language);
                else
                {
                    var path = target.MediaPath;
                    // Non-season targets resolve the current path from the identity, falling back
                    // to the target's media path.
                    if (target.SeasonNumber is null) path = MediaRepository.Shared.FindPath(target.Identity) ?? path;
                    var metadata = MediaRepository.Shared.LoadForFiles([path]).GetValueOrDefault(path);
                    var episodes = metadata is null ? [] : new[] { metadata };
                    // Season targets evaluate the members of that season, and the first member
                    // stands for the season.
                    if (target.SeasonNumber is { } number && target.SeriesId > 0)
                    {
                        episodes = [.. MediaRepository.Shared.LoadSeriesMembers(target.SeriesId)
                            .Where(item => item.SeasonNumber == number)];
                        metadata = episodes.FirstOrDefault() ?? metadata;
                        path = metadata?.FilePath ?? path;
                    }
                    lock (_gate) _media.Remove(path);
                    result = EvaluateMedia(metadata, path, target.Language, episodes);
                }
                // Searches every observed row, including rows not shown in the result's item list.
                var observed = (result.ObservedItems ?? result.Items).FirstOrDefault(item => item.Target?.Key == target.Key);
                return observed;
            }, null, token, true);

    /// <summary>
    /// One manifest row per file: media id, series id derived from the stored ids, and a signature
    /// that is empty in header mode.
    /// </summary>
    private sealed record Manifest(string Path, string MediaId, int SeriesId, string Signature);

    /// <summary>
    /// Thrown by CheckValidationBudget to abandon a unit evaluation while playback has priority;
    /// the unit loop turns it into a retry.
    /// </summary>
    private sealed class ValidationYieldToPlayback : Exception
    {
    }
}
