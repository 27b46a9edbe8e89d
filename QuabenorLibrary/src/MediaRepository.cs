/*
 * Gives one shared access point to TMDB media metadata, person data and library indexes by
 * delegating to three stores and keeping in-memory read caches keyed by full file path. The caches
 * are tied to a revision, which is the metadata file's timestamp and length. Each read first calls
 * RefreshRevision, which empties every cache when the stamp has moved, then compares the stamp
 * before and after the database read, retrying once and caching only results whose stamp held
 * steady. Write methods call the stores and then Invalidate, which drops the affected paths,
 * forces the next read to re-check the revision, and reports the change through Changed, where
 * PublishChange isolates each subscriber. Person and series writes raise their own events instead,
 * and identity lookups query SQLite directly.
 */
using FusePlayer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace FusePlayer.Services;

/// <summary>
/// Unique point of access to the library's TMDB metadata. The persistent store handles persistence and
/// atomic replacement; this repository publishes only coherent snapshots, which avoids reading a file while
/// another application version is rewriting it.
/// </summary>
public sealed class MediaRepository
{
    /// <summary>
    /// Process-wide instance built with default stores. Caches are per instance, so invalidating a
    /// separately constructed repository does not clear this one.
    /// </summary>
    public static MediaRepository Shared { get; } = new MediaRepository();

    private readonly TmdbMetadataStore _store;
    private readonly TmdbPersonStore _people;
    private readonly LibraryIndexStore _libraries;
    /// <summary>
    /// Guards every cache collection, _all and all revision fields. Store calls and event
    /// invocations run outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Full metadata per full path, and beside it the summary form. Keys ignore case, so paths
    /// differing only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, TmdbMediaMetadata> _details = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TmdbMediaMetadata> _summaries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Whole catalogue kept by Load when the stamp stayed steady during the read; null means the
    /// next Load reads the store again.
    /// </summary>
    private IReadOnlyDictionary<string, TmdbMediaMetadata>? _all;
    /// <summary>
    /// Stamp the caches are valid for. When _revisionLoaded is false, the next RefreshRevision
    /// clears everything and adopts the current stamp.
    /// </summary>
    private (DateTime Time, long Length) _revision;
    private bool _revisionLoaded;
    /// <summary>
    /// Separate stamp used only by PollExternalChanges. Invalidate advances it to the current stamp
    /// so that the repository's own writes are not later reported as external changes.
    /// </summary>
    private (DateTime Time, long Length) _observedRevision;
    private bool _observedRevisionLoaded;
    /// <summary>
    /// Negative caches: paths the database returned nothing for, so repeated requests skip the
    /// query until they are invalidated or the revision moves.
    /// </summary>
    private readonly HashSet<string> _missingDetails = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingSummaries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts reads served entirely from cache so only every 128th one is logged.
    /// </summary>
    private long _cacheHitLogCounter;

    public event EventHandler<MediaRepositoryChange>? Changed;
    public event Action<int>? PersonChanged;
    public event Action<int>? SeriesChanged;
    public event Action<string, string>? Diagnostic;

    /// <summary>
    /// Each missing store is replaced by a default instance, so tests can inject stores while the
    /// app uses defaults.
    /// </summary>
    public MediaRepository(TmdbMetadataStore? store = null, TmdbPersonStore? people = null,
        LibraryIndexStore? libraries = null)
    {
        _store = store ?? new TmdbMetadataStore();
        _people = people ?? new TmdbPersonStore();
        _libraries = libraries ?? new LibraryIndexStore();
    }

    public bool TryLoadLibrary(MediaLibraryData library, out string[] files)
        => _libraries.TryLoad(library, out files);
    public bool TryLoadLibraryFast(MediaLibraryData library, out string[] files)
        => _libraries.TryLoadFast(library, out files);
    public bool TryLoadLibraryStale(MediaLibraryData library, out string[] files)
        => _libraries.TryLoadStale(library, out files);
    public void SaveLibrary(MediaLibraryData library, IReadOnlyCollection<string> files)
        => _libraries.Save(library, files);
    public long ReadLibraryUpdatedTicks(MediaLibraryData library)
        => _libraries.ReadUpdatedTicks(library);

    public bool TryLoadRecentBaseline(MediaLibraryData library, out LibraryRecentBaselineEntry[] files)
        => _libraries.TryLoadRecentBaseline(library, out files);
    public void SaveRecentBaseline(
        MediaLibraryData library,
        IReadOnlyCollection<LibraryRecentBaselineEntry> files,
        CancellationToken cancellation = default,
        bool refreshFingerprints = true,
        bool refreshKnownFingerprints = true)
        => _libraries.SaveRecentBaseline(
            library,
            files,
            cancellation,
            refreshFingerprints,
            refreshKnownFingerprints);
    public string ImagesDirectory => _store.ImagesDirectory;
    public bool IsCatalogReady() => _store.IsCatalogReady();

    /// <summary>Whether synced sidebar thumbnails cover the metadata catalogue.</summary>
    public bool AreCatalogThumbnailsReady() => _store.AreCatalogThumbnailsReady();

    /// <summary>Whether the derived movie-cast index covers the current catalogue sentinels.</summary>
    public bool IsCatalogCastIndexReady() => _store.IsCatalogCastIndexReady();

    /// <summary>One-time local migration of pre-database metadata. Returns true if it ran.</summary>
    public bool PrepareCatalogFromLegacy(IProgress<string>? progress = null)
        => _store.PrepareCatalogFromLegacy(progress);

    /// <summary>One-time local derivation of the 1.0.2 cast index for the installed catalog.</summary>
    public int PrepareCatalogCastIndex() => _store.PrepareCatalogCastIndex();

    /// <summary>Records that the catalogue's sidebar thumbnails reflect its current metadata.</summary>
    public void MarkCatalogThumbnailsReady() => _store.MarkCatalogThumbnailsReady();

    /// <summary>Paths of every catalogued item, read from the persistent catalogue.</summary>
    public IReadOnlyList<string> LoadCatalogPaths() => _store.LoadCatalogPaths();

    public (DateTime Time, long Length) GetMetadataFileStamp() => _store.GetMetadataFileStamp();

    /// <summary>
    /// The first call only records the stamp and returns false. Later calls return true when time
    /// or length differ from the last observed stamp. Example: observed (t1, 5000) and current (t1,
    /// 5120) clears the read cache and publishes an "external" change.
    /// </summary>
    public bool PollExternalChanges()
    {
        var stamp = _store.GetMetadataFileStamp();
        bool changed;
        lock (_gate)
        {
            // The observed stamp is replaced inside the lock, so two concurrent polls cannot both
            // report the same change.
            changed = _observedRevisionLoaded
                && (_observedRevision.Time != stamp.Time || _observedRevision.Length != stamp.Length);
            _observedRevision = stamp;
            _observedRevisionLoaded = true;
        }
        if (!changed) return false;
        // Also drops the user-state snapshot and unsets _revisionLoaded, so the next read starts
        // from the new file.
        InvalidateReadCache();
        PublishChange(new MediaRepositoryChange("external", string.Empty, string.Empty, null));
        return true;
    }

    /// <summary>
    /// Returns null both when no row matches and when the lookup fails, so callers cannot tell the
    /// two apart.
    /// </summary>
    public string? FindMediaId(string path)
    {
        // Blank input returns before opening a connection.
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT media_id FROM media_entities WHERE file_path = $path;";
            // The path is made absolute against the current directory first, so a relative path
            // and its full form look up the same row.
            command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
            return command.ExecuteScalar() as string;
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Resolves many paths to identities on one connection and one batched query per 400 paths.</summary>
    internal IReadOnlyDictionary<string, string> FindMediaIds(IEnumerable<string> paths)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        // Blank paths are dropped and case-insensitive duplicates removed before chunking.
        // Example: 1000 paths become three statements of 400, 400 and 200 bound parameters.
        foreach (var batch in paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Chunk(400))
        {
            using var command = connection.CreateCommand();
            // Names $p0..$pN are reused in every batch because each batch gets its own command.
            var parameters = batch.Select((_, index) => "$p" + index).ToArray();
            command.CommandText = "SELECT file_path,media_id FROM media_entities WHERE file_path IN (" + string.Join(",", parameters) + ")";
            for (var index = 0; index < batch.Length; index++) command.Parameters.AddWithValue(parameters[index], batch[index]);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[reader.GetString(0)] = reader.GetString(1);
        }
        return result;
    }

    /// <summary>
    /// Only SQLite and IO errors become null here; any other exception propagates.
    /// </summary>
    public string? FindPath(string mediaId)
    {
        if (string.IsNullOrWhiteSpace(mediaId)) return null;
        try
        {
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT file_path FROM media_entities WHERE media_id = $id;";
            command.Parameters.AddWithValue("$id", mediaId);
            return command.ExecuteScalar() as string;
        }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or IOException)
        {
            return null;
        }
    }

    /// <summary>Resolves many identities to paths without opening one connection per target.</summary>
    internal IReadOnlyDictionary<string, string> FindPaths(IEnumerable<string> mediaIds)
    {
        // Identities compare ordinally, so distinctness and result keys are case-sensitive, unlike
        // the path lookups.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        foreach (var batch in mediaIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Chunk(400))
        {
            using var command = connection.CreateCommand();
            var parameters = batch.Select((_, index) => "$p" + index).ToArray();
            command.CommandText = "SELECT media_id,file_path FROM media_entities WHERE media_id IN (" + string.Join(",", parameters) + ")";
            for (var index = 0; index < batch.Length; index++) command.Parameters.AddWithValue(parameters[index], batch[index]);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[reader.GetString(0)] = reader.GetString(1);
        }
        return result;
    }

    /// <summary>
    /// Moves whose ids differ only by letter case are dropped, and exact duplicate pairs are
    /// removed. An empty remainder returns without touching the database.
    /// </summary>
    public void MoveIdentities(IEnumerable<(string OldMediaId, string NewMediaId)> moves)
    {
        var values = moves.Where(move => !string.Equals(move.OldMediaId, move.NewMediaId, StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();
        if (values.Length == 0) return;
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        // All moves share one transaction, so none of them is committed if any call throws before
        // Commit.
        using (var transaction = connection.BeginTransaction())
        {
            foreach (var move in values) QuabenorCatalogDatabase.MoveMediaId(connection, transaction, move.OldMediaId, move.NewMediaId);
            transaction.Commit();
        }
        // Runs only after the commit. Each pair goes through Invalidate with the new identity as
        // the entry and the old one as the previous key, which drops both from the caches and
        // announces a "path" change.
        foreach (var move in values) Invalidate(new[] { move.NewMediaId }, "path", move.OldMediaId);
        InvalidateUserStateCache();
    }

    /// <summary>
    /// Makes up to two passes. A pass returns the cached catalogue if one survives RefreshRevision.
    /// Otherwise it reads the store and compares stamps taken before and after. If the stamp moved
    /// on the first pass, the result is thrown away and the read repeats. On the second pass the
    /// result is returned without being cached.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> Load()
    {
        for (var attempts = 0; attempts < 2; attempts++)
        {
            var before = RefreshRevision();
            lock (_gate)
            {
                if (_all != null)
                    return SnapshotCatalog(_all);
            }

            var loaded = _store.Load();
            var after = _store.GetMetadataFileStamp();
            if (before != after && attempts == 0) continue;

            if (before == after)
            {
                // Caches only if no other thread has moved _revision to a newer stamp during the
                // read, so a catalogue read under an old stamp is never published as current.
                lock (_gate)
                    if (_revision == after)
                        _all = loaded;
            }
            // Callers always receive a new dictionary, never the cached one, so they cannot change
            // what other readers see.
            return SnapshotCatalog(loaded);
        }

        return SnapshotCatalog(_store.Load());
    }

    // Non-sensitive consumers share immutable user-state maps. Snapshot only the value
    // references and, for a caller-owned dictionary, its key set: stored media metadata is
    // never mutated in place, and user-state mutation replaces the inner snapshot object.
    private static IReadOnlyDictionary<string, TmdbMediaMetadata> SnapshotCatalog(
        IReadOnlyDictionary<string, TmdbMediaMetadata> catalog) =>
        catalog.ToDictionary(pair => pair.Key,
            pair => pair.Value.CreateSynchronizationSnapshot(),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full metadata through the shared path cache.
    /// </summary>
    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadForFiles(IEnumerable<string> files) =>
        LoadCached(files, summary: false);

    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForFiles(
        IEnumerable<string> files,
        bool includeCast = false)
    {
        // Summaries that include cast are read straight from the store and are never cached or
        // recorded as absent.
        if (includeCast) return _store.LoadSummariesForFiles(files, includeCast: true);
        return LoadCached(files, summary: true);
    }

    /// <summary>
    /// Paths are made absolute and de-duplicated ignoring case, so result keys are full paths.
    /// Example: three requested paths, two cached and one in the absent set, return two entries
    /// with no query.
    /// </summary>
    private IReadOnlyDictionary<string, TmdbMediaMetadata> LoadCached(IEnumerable<string> files, bool summary)
    {
        var requested = files
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty request returns a new empty map without reading the stamp.
        if (requested.Length == 0)
            return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);

        for (var attempts = 0; attempts < 2; attempts++)
        {
            var before = RefreshRevision();
            var result = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
            string[] missing;
            lock (_gate)
            {
                // The summary flag picks which value cache and absent set this read uses, here and
                // again when results are stored.
                var values = summary ? _summaries : _details;
                var absent = summary ? _missingSummaries : _missingDetails;
                foreach (var path in requested)
                {
                    if (values.TryGetValue(path, out var cached))
                        result[path] = cached.CreateSynchronizationSnapshot();
                }
                // Paths already known to be absent are left out, so they are not queried again.
                missing = requested.Where(path => !result.ContainsKey(path) && !absent.Contains(path)).ToArray();
            }
            // Every read that needs the database is logged. Fully cached reads are counted with
            // Interlocked because this runs outside the lock, and only every 128th is logged.
            if (missing.Length != 0 || Interlocked.Increment(ref _cacheHitLogCounter) % 128 == 0)
                Diagnostic?.Invoke("MEDIA_REPOSITORY_READ",
                    $"source={(missing.Length == 0 ? "cache" : "cache+database")} " +
                    $"requested={requested.Length} cache={result.Count} database={missing.Length}");
            if (missing.Length == 0) return result;

            if (missing.Length > 0)
            {
                var started = Stopwatch.GetTimestamp();
                var loaded = summary
                    ? _store.LoadSummariesForFiles(missing)
                    : _store.LoadForFiles(missing);
                var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                // Store reads taking 100 ms or more are reported as slow queries with their row
                // count.
                if (elapsed >= 100)
                    Diagnostic?.Invoke("SQL_SLOW_QUERY",
                        $"operation=metadata.load requested={missing.Length} " +
                        $"rows={loaded.Count} duration_ms={elapsed:0.0}");
                foreach (var pair in loaded) result[pair.Key] = pair.Value;
            }

            var after = _store.GetMetadataFileStamp();
            // A stamp that moved during the first pass discards this result and repeats. A
            // second-pass result is returned, but is cached only when the stamp held.
            if (before != after && attempts == 0) continue;
            if (before == after && missing.Length > 0)
            {
                lock (_gate)
                {
                    // Only caches under the revision this read started from. Requested paths the
                    // store did not return are recorded as absent.
                    if (_revision == after)
                    {
                        var values = summary ? _summaries : _details;
                        var absent = summary ? _missingSummaries : _missingDetails;
                        foreach (var path in missing)
                        {
                            if (result.TryGetValue(path, out var item))
                                values[path] = item.CreateSynchronizationSnapshot();
                            else
                                absent.Add(path);
                        }
                    }
                }
            }
            return result;
        }
        return new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears all caches and adopts the stamp when no revision is loaded or time or length differ.
    /// It returns the stamp it read so callers can compare it after their own store read.
    /// </summary>
    private (DateTime Time, long Length) RefreshRevision()
    {
        var stamp = _store.GetMetadataFileStamp();
        lock (_gate)
        {
            if (!_revisionLoaded || _revision.Time != stamp.Time || _revision.Length != stamp.Length)
            {
                _details.Clear();
                _summaries.Clear();
                _missingDetails.Clear();
                _missingSummaries.Clear();
                _all = null;
                _revision = stamp;
                _revisionLoaded = true;
            }
        }
        return stamp;
    }

    /// <summary>
    /// Unsets _revisionLoaded so the next read adopts whatever stamp is current. _observedRevision
    /// is left alone, so a later poll can still report an outside rewrite.
    /// </summary>
    public void InvalidateReadCache()
    {
        InvalidateUserStateCache();
        lock (_gate)
        {
            _details.Clear();
            _summaries.Clear();
            _missingDetails.Clear();
            _missingSummaries.Clear();
            _all = null;
            _revisionLoaded = false;
        }
    }

    /// <summary>
    /// Raises Changed directly, not through PublishChange, so a throwing handler's exception
    /// reaches this method's caller.
    /// </summary>
    public void NotifyArtworkCacheRelocated()
    {
        InvalidateReadCache();
        Changed?.Invoke(this, new MediaRepositoryChange(
            "artwork_cache_relocated", string.Empty, string.Empty, null));
    }

    /// <summary>
    /// Drops each path, and previousPath if given, from all four caches, then clears _all and
    /// _revisionLoaded. Without subscribers it returns early and skips per-path id lookups. More
    /// than 25 paths become one batched change that carries the path list. Example: 30 paths give
    /// one event; 3 paths give three lookups and three events.
    /// </summary>
    private void Invalidate(IEnumerable<string> paths, string kind, string? previousPath = null)
    {
        var values = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Read before taking the lock, so the stamp recorded below reflects the store after the
        // write that triggered this call.
        var stamp = _store.GetMetadataFileStamp();
        lock (_gate)
        {
            // Publish the revision with the dictionaries. Otherwise a past poll could later
            // observe the store's unchanged timestamp, deliberately consume this pending value,
            // then discard the cache cleared below and leave a permanently stale projection.
            foreach (var path in values) { _details.Remove(path); _summaries.Remove(path); _missingDetails.Remove(path); _missingSummaries.Remove(path); }
            if (!string.IsNullOrWhiteSpace(previousPath))
            {
                _details.Remove(previousPath); _summaries.Remove(previousPath);
                _missingDetails.Remove(previousPath); _missingSummaries.Remove(previousPath);
            }
            _all = null;
            _revisionLoaded = false;
            _observedRevision = stamp;
            _observedRevisionLoaded = true;
        }
        if (Diagnostic == null && Changed == null) return;
        if (values.Length > 25)
        {
            Diagnostic?.Invoke("MEDIA_REPOSITORY_INVALIDATE", $"kind={kind} count={values.Length}");
            PublishChange(new MediaRepositoryChange(kind, string.Empty, string.Empty, previousPath, values));
            return;
        }
        foreach (var path in values)
        {
            // Looked up after the write. It is empty when the path no longer resolves to an
            // identity.
            var mediaId = FindMediaId(path) ?? string.Empty;
            Diagnostic?.Invoke("MEDIA_REPOSITORY_INVALIDATE",
                $"kind={kind} media_id={mediaId} path={path}");
            PublishChange(new MediaRepositoryChange(kind, mediaId, path, previousPath));
        }
    }

    public IReadOnlyDictionary<string, TmdbMediaMetadata> LoadSummariesForTmdbIds(
        IEnumerable<int> movieIds,
        IEnumerable<int> seriesIds) =>
        _store.LoadSummariesForTmdbIds(movieIds, seriesIds);

    public IReadOnlyDictionary<int, IReadOnlyList<TmdbMediaMetadata>> LoadSummariesForCastMembers(
        IEnumerable<int> personIds) => _store.LoadSummariesForCastMembers(personIds);

    public IReadOnlyList<TmdbSeriesSeasonMetadata> LoadSeriesSeasons(int seriesId, string language) =>
        _store.LoadSeriesSeasons(seriesId, language);

    public IReadOnlyDictionary<string, List<TmdbSeriesSeasonMetadata>> LoadSeriesArtworkSnapshot() =>
        _store.LoadSeriesArtworkSnapshot();

    public IReadOnlyList<TmdbMediaMetadata> LoadSeriesMembers(int seriesId) =>
        _store.LoadSeriesMembers(seriesId);

    /// <summary>
    /// Season data is not held in this repository's caches, so only SeriesChanged is raised after
    /// the save.
    /// </summary>
    public void SaveSeriesSeasons(int seriesId, string language,
        IEnumerable<TmdbSeriesSeasonMetadata> seasons)
    {
        _store.SaveSeriesSeasons(seriesId, language, seasons);
        SeriesChanged?.Invoke(seriesId);
    }

    public (TmdbPersonMetadata Person, DateTime FetchedAt)? LoadPerson(int personId, string language) =>
        _people.Load(personId, language);

    public HashSet<int> LoadFreshPersonIds(
        IReadOnlyCollection<int> personIds,
        string language,
        int minimumDataVersion,
        IReadOnlySet<int>? portraitRequiredIds = null,
        int requiredDetailFlags = 3) =>
        _people.LoadFreshPersonIds(personIds, language, minimumDataVersion, portraitRequiredIds,
            requiredDetailFlags);

    public string? LoadPersonProfileImagePath(int personId) => _people.LoadProfileImagePath(personId);

    internal TmdbPersonStore.PortraitResolution ResolvePersonPortrait(
        int personId,
        string language,
        string? fallback = null,
        Func<string, bool>? isValid = null) =>
        _people.ResolvePortrait(personId, language, fallback, isValid);

    /// <summary>
    /// PersonChanged is raised after every save, whether or not any stored value differed.
    /// </summary>
    public void SavePerson(TmdbPersonMetadata person, string language)
    {
        _people.Save(person, language);
        PersonChanged?.Invoke(person.TmdbId);
    }

    /// <summary>
    /// Subscribers are told only when the store reports that the stored path actually changed.
    /// </summary>
    public bool SavePersonProfileImagePath(int personId, string language, string profileLocalPath)
    {
        var changed = _people.SaveProfileImagePath(personId, language, profileLocalPath);
        if (changed) PersonChanged?.Invoke(personId);
        return changed;
    }

    /// <summary>
    /// The input is materialized once so the store and the invalidation see the same entries. When
    /// the store returns false, no cache is touched and no event is raised.
    /// </summary>
    public bool Merge(IEnumerable<TmdbMediaMetadata> metadata,
        bool replaceLegacyAutoTitles = false, string? expectedMediaId = null)
    {
        var values = metadata.ToArray();
        if (!_store.Merge(values, replaceLegacyAutoTitles, expectedMediaId)) return false;
        Invalidate(values.Select(entry => entry.FilePath), "metadata");
        return true;
    }

    /// <summary>
    /// Same pattern as Merge: nothing is invalidated if the store rejects the restore.
    /// </summary>
    public bool RestoreFiles(IEnumerable<string> files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> snapshot)
    {
        var values = files.ToArray();
        if (!_store.RestoreFiles(values, snapshot)) return false;
        Invalidate(values, "restore");
        return true;
    }

    public bool MovePaths(IEnumerable<TmdbMetadataPathMove> moves, out int moved,
        IReadOnlyDictionary<string, string>? expectedIdentities = null,
        int? expectedMetadataCount = null,
        Action<TmdbMediaMetadata>? remapLocalAssets = null,
        Action? onCommitted = null,
        IReadOnlyList<RenameDisplacedMedia>? displaced = null,
        string? renameOperationId = null,
        IReadOnlyList<RenameDisplacedMedia>? restoreDisplaced = null,
        string? restoreOperationId = null)
    {
        // Materialized once so the store call and the per-move invalidation use the same list.
        var values = moves.ToArray();
        if (!_store.MovePaths(values, out moved, expectedIdentities, expectedMetadataCount,
                remapLocalAssets, onCommitted, displaced, renameOperationId, restoreDisplaced, restoreOperationId)) return false;
        // Order: archived displaced entries, then restored ones, then the moves themselves. Each
        // is invalidated under its new path with the old path passed as previous, so both keys
        // leave the cache.
        foreach (var archived in displaced ?? [])
            Invalidate(new[] { archived.ArchivePath }, "path", archived.OriginalPath);
        foreach (var restored in restoreDisplaced ?? [])
            Invalidate(new[] { restored.OriginalPath }, "path", restored.ArchivePath);
        foreach (var move in values)
            Invalidate(new[] { move.NewPath }, "path", move.OldPath);
        // A move-back restores the same path-tracking cache entry (same UserStateFile),
        // stamped with the file's restored modification time rather than "now", so the
        // per-path cache key cannot tell it apart from the pre-move entry. Without a flush
        // every bulk move left the ownership sweep reading a snapshot that still referenced
        // the pre-move path as live and deleting the just-migrated entry as an "orphan".
        // Scoped to path-tracked metadata only; a caller without expected identities (undo)
        // takes the safe path-based migration above and cannot strand per-path owners.
        if (expectedIdentities != null)
            InvalidateUserStateCache();
        return true;
    }

    internal void ReconcileEpisodeFiles(MediaLibraryData library, IReadOnlyCollection<string> files,
        CancellationToken token)
    {
        // Moves are invalidated one at a time so each carries its own old path.
        var outcome = _store.ReconcileEpisodeFiles(library, files, token);
        foreach (var move in outcome.Moves)
            Invalidate(new[] { move.NewPath }, "path", move.OldPath);
        // Paths whose metadata changed without being a move (a key change on the directory ==
        // the metadata key, media kind flipped, an unreadable directory quarantined). Without
        // the notice the projection cache kept the old kind/identity for the whole session.
        if (outcome.ChangedPaths.Count > 0)
            Invalidate(outcome.ChangedPaths, "episode_identity");
        // An identity resolved to a new path must not leave the cached user-state snapshot
        // holding the old path as live: the next save's ownership sweep would treat the
        // migrated entry as an orphan.
        if (outcome.Moves.Count > 0)
            InvalidateUserStateCache();
    }

    /// <summary>
    /// Unlike the bool-returning writers, a failed store update throws IOException, and then
    /// nothing is invalidated.
    /// </summary>
    internal void UpdateExactEpisodeDetails(int seriesId, int seasonNumber,
        IReadOnlyDictionary<int, TmdbSeriesEpisodeMetadata> details, IEnumerable<string> files,
        IReadOnlySet<int>? resolvedStills)
    {
        var fileList = files.ToArray();
        if (!_store.UpdateExactEpisodeDetails(seriesId, seasonNumber, details, fileList, resolvedStills))
            throw new IOException("Les données exactes des épisodes n’ont pas pu être enregistrées.");
        // Paths shared by several episodes must reload every member of the group's snapshots.
        Invalidate(fileList, "episode_details");
    }

    /// <summary>
    /// Returns the store's removal count; caches and events are touched only when at least one
    /// entry was removed.
    /// </summary>
    public int Remove(IEnumerable<string> files)
    {
        var values = files.ToArray();
        var removed = _store.Remove(values);
        if (removed > 0) Invalidate(values, "metadata_removed");
        return removed;
    }

    /// <summary>
    /// The store is cleared before the caches, so a read between the two steps meets an empty
    /// store. Afterwards a "reset" change goes to subscribers.
    /// </summary>
    public void Clear()
    {
        _store.Clear();
        lock (_gate)
        {
            _details.Clear();
            _summaries.Clear();
            _missingDetails.Clear();
            _missingSummaries.Clear();
            _all = null;
            _revisionLoaded = false;
        }
        PublishChange(new MediaRepositoryChange("reset", string.Empty, string.Empty, null));
    }

    /// <summary>
    /// Delivers a change to every notified object independently. A window being closed, or a
    /// stale synchronization context rejecting one callback, must never prevent the others
    /// from ending their evidence or releasing their live snapshots.
    /// </summary>
    private void PublishChange(MediaRepositoryChange change)
    {
        // The delegate is copied once; subscriptions added or removed during delivery do not
        // affect this pass.
        var handler = Changed;
        if (handler == null) return;
        foreach (EventHandler<MediaRepositoryChange> target in handler.GetInvocationList())
        {
            try
            {
                target(this, change);
            }
            catch (Exception)
            {
                // A dying render thread or a closing window is an expected, transient
                // condition for a notification; the remaining subscribers still run.
            }
        }
    }

    /// <summary>
    /// Returns false without invalidating when the store rejects the update; otherwise every given
    /// file is invalidated as an "episode" change.
    /// </summary>
    public bool UpdateEpisodeNames(int seriesId, int seasonNumber,
        IReadOnlyDictionary<int, string> names, IEnumerable<string> files,
        IReadOnlyDictionary<int, string>? stillPaths = null,
        IReadOnlySet<int>? resolvedStillEpisodes = null)
    {
        var values = files.ToArray();
        if (!_store.UpdateEpisodeNames(seriesId, seasonNumber, names, values, stillPaths, resolvedStillEpisodes)) return false;
        Invalidate(values, "episode");
        return true;
    }

    /// <summary>Pure merge of every per-profile source-evidence row for one language with the
    /// shared profile copies; public coverage requests never shadow authenticated coverage.</summary>
    internal static Dictionary<string, SourceDataEvidence> ResolvePersonSourceEvidence(
        int personId, string language, TmdbPersonMetadata? profile,
        IEnumerable<(string Profile, string JsonText, long Updated)> people,
        IEnumerable<(string Field, string Language, string Json)> sources)
    {
        var result = new Dictionary<string, SourceDataEvidence>(StringComparer.Ordinal);
        // Unverified evidence is ignored. For each key the entry with the later or equal
        // VerifiedUtc wins, so on a tie the later source in the order profile, per-language rows,
        // source rows replaces the earlier one.
        void Add(string key, SourceDataEvidence evidence)
        {
            if (!SourceData.IsVerified(evidence)) return;
            if (!result.TryGetValue(key, out var current) || current.VerifiedUtc <= evidence.VerifiedUtc)
                result[key] = evidence;
        }

        foreach (var item in profile?.SourceData ?? new Dictionary<string, SourceDataEvidence>())
            Add(item.Key, item.Value);
        var newestTicks = 0L;
        foreach (var item in people)
        {
            try
            {
                // Rows whose JSON fails to parse or whose TmdbId differs from personId are
                // skipped.
                var data = System.Text.Json.JsonSerializer.Deserialize<TmdbPersonMetadata>(item.JsonText);
                if (data?.TmdbId != personId) continue;
                // Tracks the latest update time among rows with a positive DataVersion and a name;
                // it feeds the fallback Profile entry below.
                if (data.DataVersion > 0 && !string.IsNullOrWhiteSpace(data.Name))
                    newestTicks = Math.Max(newestTicks, item.Updated);
                foreach (var source in data.SourceData ?? new Dictionary<string, SourceDataEvidence>())
                    if (source.Key is "Profile" or "Portrait"
                        || TmdbPersonStore.NormalizeLanguage(item.Profile) == TmdbPersonStore.NormalizeLanguage(language))
                        Add(source.Key, source.Value);
            }
            catch (System.Text.Json.JsonException) { }
        }
        // Source rows qualify for Profile or Portrait, for the shared '*' language, or for a
        // normalized match with the requested language.
        foreach (var row in sources.Where(r => r.Field is "Profile" or "Portrait" || r.Language == "*"
                                              || TmdbPersonStore.NormalizeLanguage(r.Language) == TmdbPersonStore.NormalizeLanguage(language)))
        {
            try { Add(row.Field, System.Text.Json.JsonSerializer.Deserialize<SourceDataEvidence>(row.Json)!); }
            catch (System.Text.Json.JsonException) { }
        }
        // With no verified Profile entry, a synthetic Available one dated at the newest qualifying
        // update is offered. The upper bound keeps the tick count valid for the DateTime
        // constructor, and Add still applies the verification check.
        if (!result.ContainsKey("Profile") && newestTicks > 0 && newestTicks <= DateTime.MaxValue.Ticks)
            Add("Profile", new SourceDataEvidence(SourceDataAvailability.Available,
                new DateTime(newestTicks, DateTimeKind.Utc), "TMDB", 1));
        return result;
    }

    /// <summary>
    /// Reads every language's rows for the person from both tables on one connection.
    /// ResolvePersonSourceEvidence then does the filtering and merging.
    /// </summary>
    internal Dictionary<string, SourceDataEvidence> LoadPersonSourceEvidenceSet(
        int personId, string language, TmdbPersonMetadata? profile = null)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        var profiles = new List<(string, string, long)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT language,payload,updated_ticks FROM person_metadata WHERE person_id=$id";
            command.Parameters.AddWithValue("$id", personId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) profiles.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
        }
        var sources = new List<(string, string, string)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT field,language,payload FROM person_source_data WHERE person_id=$id";
            command.Parameters.AddWithValue("$id", personId);
            command.Parameters.AddWithValue("$language", language);
            using var reader = command.ExecuteReader();
            while (reader.Read()) sources.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        return ResolvePersonSourceEvidence(personId, language, profile, profiles, sources);
    }

    public void SavePersonSourceEvidence(
        int personId, string field, string language, SourceDataEvidence evidence)
    {
        // Non-positive ids and unverified evidence are dropped without a database call.
        if (personId <= 0 || !SourceData.IsVerified(evidence)) return;
        // Portrait and Profile are independent of the title language; every language profile of the
        // same TMDB person shares them, so they are stored once under the pseudo-language '*'.
        language = field is "Profile" or "Portrait" ? "*" : TmdbPersonStore.NormalizeLanguage(language);
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        // The upsert replaces a stored row only when the incoming verified time is not older.
        // Example: stored ticks 100 and incoming 90 update no row, so ExecuteNonQuery returns 0
        // and nothing is traced or announced.
        command.CommandText = """
            INSERT INTO person_source_data(person_id,field,language,payload,verified_ticks)
            VALUES($id,$field,$language,$payload,$ticks)
            ON CONFLICT(person_id,field,language) DO UPDATE SET payload=excluded.payload,verified_ticks=excluded.verified_ticks
            WHERE excluded.verified_ticks>=person_source_data.verified_ticks;
            """;
        command.Parameters.AddWithValue("$id", personId);
        command.Parameters.AddWithValue("$field", field);
        command.Parameters.AddWithValue("$language", language);
        command.Parameters.AddWithValue("$payload", System.Text.Json.JsonSerializer.Serialize(evidence));
        command.Parameters.AddWithValue("$ticks", evidence.VerifiedUtc.Ticks);
        if (command.ExecuteNonQuery() == 0) return;
        // The trace event name follows the evidence's availability; any other value is reported as
        // a failed sync.
        BackgroundSchedulerTrace.Event(
            evidence.Availability == SourceDataAvailability.Unavailable ? "PERSON_SYNC_DATA_UNAVAILABLE_AT_SOURCE"
            : evidence.Availability == SourceDataAvailability.Available ? "PERSON_SYNC_DATA_AVAILABLE" : "PERSON_SYNC_FAILED",
            $"person={personId} field={field} source=TMDB persisted=true");
        PersonChanged?.Invoke(personId);
    }

    /// <summary>
    /// Builds the full evidence set and picks one field; null when that field has no verified
    /// evidence.
    /// </summary>
    public SourceDataEvidence? LoadPersonSourceEvidence(int personId, string field, string language) =>
        LoadPersonSourceEvidenceSet(personId, language).GetValueOrDefault(field);
    /// <summary>Clears the memoized user-state snapshot.</summary>
    public void InvalidateUserStateCache()
    {
        // Uses its own lock, so clearing the user-state snapshot never waits on the metadata
        // caches.
        lock (_userStateGate)
        {
            _userStateByPath = null;
        }
    }

    private readonly object _userStateGate = new();
    /// <summary>
    /// Null means no memoized user-state snapshot is held; each invalidation resets it to null.
    /// </summary>
    private Dictionary<string, MediaUserState>? _userStateByPath;
}
