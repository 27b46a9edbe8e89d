/*
 * Fronts a metadata store, a person store and a library index store, mostly through one-line
 * pass-through members, and builds per-actor watch-time reports from the SQLite catalog. The
 * public statistics call opens a connection, makes sure the watch aggregates exist, then reads a
 * source token and the report inside one transaction. The worker returns a cached snapshot when
 * its token still matches. Otherwise it sums daily play time per media item, resolves each item's
 * cast (falling back to a representative file of the same series), fills missing actor names from
 * person metadata, and caches the new snapshot per period.
 */
using FusePlayer.Models;
using System.Collections.Concurrent;
using System.Text;
using System.IO.Compression;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    public event EventHandler<MediaRepositoryChange>? Changed;
    public event Action<int>? PersonChanged;
    public event Action<int>? SeriesChanged;
    /// <summary>
    /// _actorStatisticsEpoch is folded into every source token, so incrementing it makes every
    /// cached or in-flight report fail the token comparison on its next read.
    /// </summary>
    public event Action<string, string>? Diagnostic;    private readonly object _gate = new(); private long _actorStatisticsEpoch;
    /// <summary>
    /// Holds one report per period key; the worker keeps it at no more than 12 entries.
    /// </summary>
    private readonly object _actorStatisticsGate = new(); private readonly Dictionary<string, ActorStatisticsSnapshot> _actorStatisticsReports = new();
    /// <summary>
    /// Keys compare ignoring case, so file paths that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, TmdbMediaMetadata> _details = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TmdbMediaMetadata> _summaries = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingDetails = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missingSummaries = new(StringComparer.OrdinalIgnoreCase);
    private readonly TmdbMetadataStore _store;
    private readonly TmdbPersonStore _people;
    private readonly LibraryIndexStore _libraries;
    private IReadOnlyDictionary<string, TmdbMediaMetadata>? _all;
    private (DateTime Modified, long Length) _revision;
    private bool _revisionLoaded;
    private (DateTime Modified, long Length) _observedRevision;
    private bool _observedRevisionLoaded;
    public Dictionary<string, MediaWatchProgressData> LiveProgress { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CustomPlaylistData> LivePlaylists { get; } = [];
    private Dictionary<string, SavedProgress> _savedProgress = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _savedPlaylists = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _userStateGate = new();
    private long _cacheHitLogCounter;
    private readonly object _movieVersionGate = new(); private MovieVersionIndex? _movieVersionIndex; private readonly object _sessionGate = new(); private long _sessionMediaRevision;
    private const string WatchAggregateVersion = "2";
    /// <summary>
    /// Join chain that maps a media entity through its movie version and work to the canonical
    /// entity's metadata, used only when that row has a positive tmdb_id, with the entity's own
    /// metadata row as a second source.
    /// </summary>
    private const string StatisticsMediaJoins = "FROM media_entities e\nLEFT JOIN movie_versions v ON v.version_id=e.media_id\nLEFT JOIN movie_works w ON w.work_id=v.work_id\nLEFT JOIN media_entities canonical ON canonical.media_id=w.canonical_media_id\nLEFT JOIN media_metadata common ON common.file_path=canonical.file_path AND common.tmdb_id>0\nLEFT JOIN media_metadata own ON own.file_path=e.file_path";
    private Dictionary<string, MediaUserState> _userStateByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each store that is not supplied is replaced by a freshly constructed default instance.
    /// </summary>
    public MediaRepository(TmdbMetadataStore? store = null, TmdbPersonStore? people = null, LibraryIndexStore? libraries = null) { _store = store ?? new(); _people = people ?? new(); _libraries = libraries ?? new(); }

    /// <summary>
    /// Library members forward unchanged to the library index store; this class adds no caching or
    /// locking around them.
    /// </summary>
    public bool TryLoadLibrary(MediaLibraryData library, out string[] files) => _libraries.TryLoad(library, out files);
    public bool TryLoadLibraryFast(MediaLibraryData library, out string[] files) => _libraries.TryLoadFast(library, out files);
    public bool TryLoadLibraryStale(MediaLibraryData library, out string[] files) => _libraries.TryLoadStale(library, out files);
    public void SaveLibrary(MediaLibraryData library, IReadOnlyCollection<string> files) => _libraries.Save(library, files);
    public long ReadLibraryUpdatedTicks(MediaLibraryData library) => _libraries.ReadUpdatedTicks(library);
    public bool TryLoadRecentBaseline(MediaLibraryData library, out LibraryRecentBaselineEntry[] files) => _libraries.TryLoadRecentBaseline(library, out files);
    public void SaveRecentBaseline(MediaLibraryData library, IReadOnlyCollection<LibraryRecentBaselineEntry> files, CancellationToken cancellation = default, bool refreshFingerprints = true, bool refreshKnownFingerprints = true) => _libraries.SaveRecentBaseline(library, files, cancellation, refreshFingerprints, refreshKnownFingerprints);
    public string ImagesDirectory => _store.ImagesDirectory;

    /// <summary>
    /// Catalog readiness and preparation members forward unchanged to the metadata store.
    /// </summary>
    public bool IsCatalogReady() => _store.IsCatalogReady();
    public bool AreCatalogThumbnailsReady() => _store.AreCatalogThumbnailsReady();
    public bool IsCatalogCastIndexReady() => _store.IsCatalogCastIndexReady();
    public bool PrepareCatalogFromLegacy(IProgress<string>? progress = null) => _store.PrepareCatalogFromLegacy(progress);
    public int PrepareCatalogCastIndex() => _store.PrepareCatalogCastIndex();
    public void MarkCatalogThumbnailsReady() => _store.MarkCatalogThumbnailsReady();
    public IReadOnlyList<string> LoadCatalogPaths() => _store.LoadCatalogPaths();
    public (DateTime Timestamp, long Length) GetMetadataFileStamp() => _store.GetMetadataFileStamp();

    /// <summary>
    /// The token joins the metadata revision (default '0'), the watch-history epoch (default
    /// empty), the highest watch_intervals rowid (0 when the table is empty) and the in-memory
    /// epoch, for example "report-4:17::250:3". A change to any part makes cached reports stale. It
    /// is read in the same transaction as the report, so token and data describe the same state.
    /// </summary>
    private string ReadStatisticsSourceToken(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction) { using var c = StatsCommand(connection, transaction, "SELECT COALESCE((SELECT value FROM catalog_state WHERE key='metadata_revision'),'0'),\n    COALESCE((SELECT value FROM catalog_state WHERE key='watch_history_epoch'),''),\n    COALESCE(MAX(rowid),0) FROM watch_intervals;"); using var r = c.ExecuteReader(); r.Read(); return $"report-4:{r.GetString(0)}:{r.GetString(1)}:{r.GetInt64(2)}:{System.Threading.Interlocked.Read(ref _actorStatisticsEpoch)}"; }
    /// <summary>
    /// The epoch is incremented before the cache is cleared, so a report that is still being
    /// computed under the old epoch and stored after the clear carries an outdated token and is
    /// rebuilt on its next read.
    /// </summary>
    internal void InvalidateActorStatisticsCache(string reason) { System.Threading.Interlocked.Increment(ref _actorStatisticsEpoch); lock (_actorStatisticsGate) { _actorStatisticsReports.Clear(); } UiPerformanceTrace.Event("ACTOR_STATS_CACHE_INVALIDATED", "reason=" + reason); }
    /// <summary>
    /// Negative aggregate data triggers one rebuild of the watch aggregates and a single retry; a
    /// second failure propagates to the caller.
    /// </summary>
    internal ActorStatisticsSnapshot ReadActorWatchStatistics(StatisticsPeriod period, CancellationToken token) { try { return ReadActorWatchStatisticsCore(period, token); } catch (InvalidWatchAggregateException) { InvalidateWatchAggregates(); return ReadActorWatchStatisticsCore(period, token); } }
    /// <summary>
    /// Refuses to run while a backup restore is in progress by throwing OperationCanceledException,
    /// and ensures the aggregates before opening the transaction that the report reads from.
    /// </summary>
    private ActorStatisticsSnapshot ReadActorWatchStatisticsCore(StatisticsPeriod period, CancellationToken token) { if (QuabenorBackupService.RestorationInProgress) throw new OperationCanceledException(); using var connection = QuabenorCatalogDatabase.OpenConnection(true); EnsureWatchAggregates(connection, token, false); using var transaction = connection.BeginTransaction(true); var result = ReadActorWatchStatistics(connection, transaction, period, ReadStatisticsSourceToken(connection, transaction), token); transaction.Commit(); return result; }
    private ActorStatisticsSnapshot ReadActorWatchStatistics(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, StatisticsPeriod period, string sourceToken, CancellationToken token)
    {
        ActorStatisticsSnapshot? stale;
        // A cache hit returns under the lock. A mismatching entry stays in stale so the end of the
        // method can compare completed counts against it.
        lock (_actorStatisticsGate) { _actorStatisticsReports.TryGetValue(period.Key, out stale); if (stale?.SourceToken == sourceToken) return stale!; }
        if (stale != null) UiPerformanceTrace.Event("ACTOR_STATS_CACHE_INVALIDATED", "period=" + period.Key + " reason=source_changed");
        var watches = new List<(string MediaId, string FilePath, int SeriesTmdbId, double Milliseconds, bool Complete)>();
        double total = 0;
        // Sums played_ms per media id over the period's day range. It prefers the canonical work's
        // file path and series id over the entity's own, and marks an item complete when any
        // viewing of it falls inside the same range.
        using (var command = StatsCommand(connection, transaction, "SELECT d.media_id,d.played_ms,COALESCE(common.file_path,e.file_path,''),\n    COALESCE(common.series_tmdb_id,own.series_tmdb_id,0),\n    EXISTS(SELECT 1 FROM watch_viewings viewed WHERE viewed.media_id=d.media_id\n        AND viewed.local_day BETWEEN $from AND $through)\nFROM (SELECT media_id,SUM(played_ms) played_ms FROM watch_daily\n    WHERE local_day BETWEEN $from AND $through GROUP BY media_id) d\nLEFT JOIN media_entities e ON e.media_id=d.media_id\nLEFT JOIN movie_versions v ON v.version_id=e.media_id\nLEFT JOIN movie_works w ON w.work_id=v.work_id\nLEFT JOIN media_entities canonical ON canonical.media_id=w.canonical_media_id\nLEFT JOIN media_metadata common ON common.file_path=canonical.file_path AND common.tmdb_id>0\nLEFT JOIN media_metadata own ON own.file_path=e.file_path;",
            ("$from", period.FromDay), ("$through", period.ThroughDay)))
        using (var reader = command.ExecuteReader()) while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            // A negative sum means the aggregates are inconsistent; the exception makes the public
            // caller rebuild them and retry.
            var milliseconds = reader.GetInt64(1); if (milliseconds < 0) throw new InvalidWatchAggregateException();
            // Every item adds to the total, but only items with at least 60,000 ms (one minute)
            // are attributed to actors. An item watched for 45,000 ms therefore raises the
            // denominator without adding to any actor, so the percentages can sum below 100.
            total += milliseconds; if (milliseconds >= 60_000) watches.Add((reader.GetString(0), reader.GetString(2), reader.GetInt32(3), milliseconds, reader.GetBoolean(4)));
        }
        var sources = ReadStatisticalActorSources(connection, transaction, watches.Select(item => item.FilePath), token);
        // Collects the distinct series ids of watched items whose own file yielded no cast, so
        // cast can be borrowed from another file of that series.
        var movieSeries = watches.Where(item => item.SeriesTmdbId > 0 && (!sources.TryGetValue(item.FilePath, out var found) || found.Count == 0)).Select(item => item.SeriesTmdbId).Distinct().ToArray();
        var mediaBySeries = new Dictionary<int, string>();
        // Ids are queried in batches of 400 bound parameters to keep each statement's parameter
        // count bounded.
        foreach (var due in movieSeries.Chunk(400))
        {
            var parameterPairs = due.Select((id, index) => (Name: $"$series{index}", Value: (object)id)).ToArray();
            // Picks one file per series among files that have cast rows or a non-empty payload
            // Cast array, ranked by higher CastDataVersion, then more media_cast rows, then newer
            // matched_ticks, then file path.
            using var command = StatsCommand(connection, transaction, $"SELECT series_tmdb_id,file_path FROM (\n    SELECT m.series_tmdb_id,m.file_path,ROW_NUMBER() OVER (\n        PARTITION BY m.series_tmdb_id ORDER BY\n            CASE WHEN json_valid(m.payload) THEN COALESCE(json_extract(m.payload,'$.CastDataVersion'),0) ELSE 0 END DESC,\n            (SELECT COUNT(*) FROM media_cast c WHERE c.file_path=m.file_path) DESC,\n            m.matched_ticks DESC,m.file_path) rank\n    FROM media_metadata m WHERE m.series_tmdb_id IN ({string.Join(',', parameterPairs.Select(item => item.Name))}    ) AND (EXISTS(SELECT 1 FROM media_cast c WHERE c.file_path=m.file_path)\n        OR CASE WHEN json_valid(m.payload) THEN json_array_length(m.payload,'$.Cast') ELSE 0 END > 0)\n) WHERE rank=1;", parameterPairs);
            using var reader = command.ExecuteReader();
            while (reader.Read()) { token.ThrowIfCancellationRequested(); mediaBySeries[reader.GetInt32(0)] = reader.GetString(1); }
        }
        var seriesSources = ReadStatisticalActorSources(connection, transaction, mediaBySeries.Values, token);
        // Series representative sources overwrite any entry already read for the same path.
        foreach (var pair in seriesSources) sources[pair.Key] = pair.Value;
        var actorWatch = new Dictionary<int, (double Milliseconds, HashSet<string> Identities, string Name)>();
        foreach (var watch in watches)
        {
            token.ThrowIfCancellationRequested();
            sources.TryGetValue(watch.FilePath, out var actors);
            // Falls back to the series representative only when the item's own file has no actors.
            if ((actors == null || actors.Count == 0) && mediaBySeries.TryGetValue(watch.SeriesTmdbId, out var seriesMedia)) sources.TryGetValue(seriesMedia, out actors);
            foreach (var actor in actors ?? [])
            {
                // A newly seen actor starts with zero time, an empty identity set and the name
                // from the source, which may be blank.
                if (!actorWatch.TryGetValue(actor.Id, out var current)) current = (0, [], actor.Name);
                current.Milliseconds += watch.Milliseconds;
                // Identities only gain completed media ids, so the row's count is the number of
                // distinct completed items featuring the actor, while time includes incomplete
                // viewing.
                if (watch.Complete) current.Identities.Add(watch.MediaId);
                // A later non-blank name replaces the current one, so a name from any source wins
                // over a blank.
                if (!string.IsNullOrWhiteSpace(actor.Name)) current.Name = actor.Name;
                actorWatch[actor.Id] = current;
            }
        }
        // Actors still without a name, ordered by watch time, are looked up in person metadata.
        var discovered = actorWatch.Where(pair => string.IsNullOrWhiteSpace(pair.Value.Name)).OrderByDescending(pair => pair.Value.Milliseconds).ThenBy(pair => pair.Key).Select(pair => pair.Key).ToArray();
        foreach (var due in discovered.Chunk(400))
        {
            var parameterPairs = due.Select((id, index) => (Name: $"$person{index}", Value: (object)id)).ToArray();
            using var command = StatsCommand(connection, transaction, $"SELECT person_id,CASE WHEN json_valid(payload) THEN json_extract(payload,'$.Name') END\nFROM person_metadata WHERE person_id IN ({string.Join(',', parameterPairs.Select(item => item.Name))}) ORDER BY updated_ticks DESC;", parameterPairs);
            using var reader = command.ExecuteReader();
            // Rows come newest first and only a blank name is replaced, so the most recently
            // updated row with a non-null name usually wins.
            while (reader.Read()) { token.ThrowIfCancellationRequested(); var current = actorWatch[reader.GetInt32(0)]; if (string.IsNullOrWhiteSpace(current.Name) && !reader.IsDBNull(1)) actorWatch[reader.GetInt32(0)] = (current.Milliseconds, current.Identities, reader.GetString(1)); }
        }
        // Rows sort by time descending, then by person id. An unnamed actor is labelled "Personne
        // {id}". The share uses format 0.#, so 30 of 120 minutes gives "25% du temps" and 1 of 3
        // gives "33.3% du temps"; with zero total the label is empty and the share 0.
        var rows = actorWatch.OrderByDescending(pair => pair.Value.Milliseconds).ThenBy(pair => pair.Key).Select(pair => new StatisticsRow(string.IsNullOrWhiteSpace(pair.Value.Name) ? $"Personne {pair.Key}" : pair.Value.Name, pair.Value.Milliseconds, pair.Value.Identities.Count, total > 0 ? $"{pair.Value.Milliseconds / total * 100:0.#}% du temps" : "", total > 0 ? pair.Value.Milliseconds / total * 100 : 0)).ToArray();
        // Counts completed items among those of one minute or more, not among every watched item.
        int completed = watches.Count(item => item.Complete);
        var result = new ActorStatisticsSnapshot(sourceToken, period.Key, actorWatch.Count, rows, completed);
        // When the cache exceeds 12 periods, whichever key the dictionary enumerates first is
        // removed.
        lock (_actorStatisticsGate) { _actorStatisticsReports[period.Key] = result; if (_actorStatisticsReports.Count > 12) _actorStatisticsReports.Remove(_actorStatisticsReports.Keys.First()); }
        UiPerformanceTrace.Event("ACTOR_STATS_REFRESH", $"period={period.Key} measured_media={watches.Count} distinct_actors={actorWatch.Count} local_only=true");
        UiPerformanceTrace.Event("ACTOR_STATS_WATCHTIME_UPDATED", $"period={period.Key} measured_ms={total:0}");
        UiPerformanceTrace.Event("ACTOR_STATS_DISTINCT_MEDIA_UPDATED", $"period={period.Key} completed_media={completed}");
        // Logged only when a previous snapshot existed and the completed count grew.
        if (stale != null && completed > stale.CompletedMediaCount) UiPerformanceTrace.Event("ACTOR_STATS_MEDIA_ADDED", $"period={period.Key} completed_media_added={completed - stale.CompletedMediaCount}");
        return result;
    }
    /// <summary>
    /// Builds a map from file path to distinct actors. Blank paths are skipped and paths are
    /// deduplicated ignoring case. A path without a media_metadata row gets no entry, and a row
    /// with neither cast source gets an empty list.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<StatisticalActor>> ReadStatisticalActorSources(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction, IEnumerable<string> paths, CancellationToken token)
    {
        var result = new Dictionary<string, IReadOnlyList<StatisticalActor>>(StringComparer.OrdinalIgnoreCase);
        foreach (var due in paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Chunk(400))
        {
            var pairs = due.Select((path, index) => (Name: $"$path{index}", Value: (object)path)).ToArray();
            using var command = StatsCommand(connection, transaction, "SELECT file_path,CASE WHEN json_valid(payload) THEN json_extract(payload,'$.Cast') END,\n    (SELECT json_group_array(person_id) FROM media_cast c WHERE c.file_path=m.file_path)\nFROM media_metadata m WHERE file_path IN (" + string.Join(',', pairs.Select(item => item.Name)) + ");", pairs);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested(); var actors = new Dictionary<int, StatisticalActor>();
                // Payload Cast entries count only as objects with a positive integer TmdbId; Name
                // is kept when it is a string, otherwise empty. Invalid JSON leaves this source
                // empty and does not fail the report.
                if (!reader.IsDBNull(1))
                    try { using var document = System.Text.Json.JsonDocument.Parse(reader.GetString(1)); if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (var element in document.RootElement.EnumerateArray()) if (element.ValueKind == System.Text.Json.JsonValueKind.Object && element.TryGetProperty("TmdbId", out var idElement) && idElement.ValueKind == System.Text.Json.JsonValueKind.Number && idElement.TryGetInt32(out var id) && id > 0)
                                        actors[id] = new(id, element.TryGetProperty("Name", out var nameElement) && nameElement.ValueKind == System.Text.Json.JsonValueKind.String ? nameElement.GetString() ?? "" : "");
                    }
                    catch (System.Text.Json.JsonException) { }
                // Person ids from media_cast are added only when absent, so names already taken
                // from the payload are kept and ids of zero or less are ignored.
                if (!reader.IsDBNull(2))
                    foreach (var id in System.Text.Json.JsonSerializer.Deserialize<int[]>(reader.GetString(2)) ?? []) if (id > 0) actors.TryAdd(id, new(id, ""));
                result[reader.GetString(0)] = actors.Values.ToArray();
            }
        }
        return result;
    }
}
