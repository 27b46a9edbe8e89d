/*
 * Keeps a lazily loaded, lock-guarded map from file path to watchlist and hidden flags, which
 * InvalidateUserStateCache drops so the next GetUserState call re-reads it from the catalogue
 * database. It also forwards episode finalization to the store and invalidates the ids that come
 * back. The rest is helper types and tables for statistics and maintenance: per-file stats
 * records, a tally helper, a name splitter and the index statements keyed by index name.
 */
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    public void InvalidateUserStateCache()
    {
        // Nulling the map under the same lock that GetUserState takes means the next read rebuilds
        // it and never sees a half-built map.
        lock (_userStateGate) _userStateByPath = null;
    }

    /// <summary>
    /// Set after the first load and not cleared here, so a reload is triggered by the map being
    /// nulled.
    /// </summary>
    private bool _userStateLoaded;

    /// <summary>
    /// The watchlist and hidden flags of a file, read through its media id. The whole map is read
    /// once and again after each invalidation; a file without a row has neither flag.
    /// </summary>
    public MediaUserState GetUserState(string path)
    {
        lock (_userStateGate)
        {
            if (_userStateByPath is null || !_userStateLoaded)
            {
                // Keys ignore case, so two rows whose paths differ only in case collapse into one,
                // and the row read last wins.
                var loaded = new Dictionary<string, MediaUserState>(StringComparer.OrdinalIgnoreCase);
                using var connection = QuabenorCatalogDatabase.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT e.file_path, s.media_id, s.watchlist, s.hidden
                    FROM media_user_state s JOIN media_entities e ON e.media_id = s.media_id;
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    loaded[reader.GetString(0)] = new MediaUserState(reader.GetString(1), reader.GetInt64(2) != 0, reader.GetInt64(3) != 0);
                _userStateByPath = loaded;
                _userStateLoaded = true;
            }
            // A blank path or a file without a row gives a state with an empty id and both flags
            // false, not an exception.
            return !string.IsNullOrWhiteSpace(path) && _userStateByPath.TryGetValue(path, out var state)
                ? state : new MediaUserState(string.Empty, false, false);
        }
    }
    /// <summary>
    /// Returns false without invalidating anything when the store refuses, and invalidates the
    /// returned ids under "episode_identity" only when there are some.
    /// </summary>
    internal bool TryFinalizeOrganizationEpisodes(IReadOnlyList<OrganizationAlignmentEpisode> episodes)
    {
        if (!_store.TryFinalizeOrganizationEpisodes(episodes, out var ids)) return false;
        if (ids.Length != 0) Invalidate(ids, "episode_identity", null);
        return true;
    }
    public static MediaRepository Shared { get; } = new MediaRepository(null, null, null);
    private sealed partial record StatsMedia(string Id, string Path, TmdbMediaMetadata? Metadata, long Position, long Duration, bool Watched, string Library, string LibraryType, string WorkId)
    {
        /// <summary>
        /// A movie is any non-episode whose metadata type is exactly "movie", or, with no metadata,
        /// one whose library type is one of the listed film kinds.
        /// </summary>
        public bool Movie => !Episode && (Metadata?.MediaType == "movie"
            || (Metadata is null && LibraryType is "movie" or "film" or "films" or "animated-movie" or "documentary"));
        /// <summary>
        /// Falls back to the file name without extension, so "/x/Film.mkv" shows as "Film".
        /// </summary>
        public string Title => !string.IsNullOrWhiteSpace(Metadata?.DisplayTitle) ? Metadata.DisplayTitle : System.IO.Path.GetFileNameWithoutExtension(Path);
        /// <summary>
        /// An episode by its metadata: typed "episode", or numbered as one.
        /// </summary>
        public bool Episode => string.Equals(Metadata?.MediaType, "episode", StringComparison.OrdinalIgnoreCase)
            || Metadata?.EpisodeNumber is not null;
    }
    private sealed record StatisticalActor(int Id, string Name);
    /// <summary>
    /// Names of the tables this class handles by file, in a fixed order.
    /// </summary>
    private static readonly string[] FileTables = ["media_entities", "media_metadata", "media_cast", "catalogue_removed_files", "media_user_state", "media_file_fingerprints", "media_progress", "custom_playlists", "playlist_media", "movie_works", "movie_versions", "library_indexes", "library_files", "library_recent_baseline"];
    /// <summary>
    /// Maps each index name to an idempotent statement, so running them again on a database that
    /// already has the index does nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MaintenanceIndexes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ix_media_progress_media_id"] = "CREATE INDEX IF NOT EXISTS ix_media_progress_media_id ON media_progress(media_id);",
        ["ix_playlist_media_media_id"] = "CREATE INDEX IF NOT EXISTS ix_playlist_media_media_id ON playlist_media(media_id);",
        ["ix_media_metadata_title"] = "CREATE INDEX IF NOT EXISTS ix_media_metadata_title ON media_metadata(sort_title,display_title,file_path);",
        ["ix_media_metadata_tmdb"] = "CREATE INDEX IF NOT EXISTS ix_media_metadata_tmdb ON media_metadata(media_type,tmdb_id);",
        ["ix_media_metadata_series"] = "CREATE INDEX IF NOT EXISTS ix_media_metadata_series ON media_metadata(series_tmdb_id,season_number,episode_number);",
        ["ix_media_cast_person"] = "CREATE INDEX IF NOT EXISTS ix_media_cast_person ON media_cast(person_id,billing_order,file_path);",
        ["ix_library_files_order"] = "CREATE INDEX IF NOT EXISTS ix_library_files_order ON library_files(library_key,ordinal);",
        ["ix_library_recent_baseline_order"] = "CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_order ON library_recent_baseline(library_key,ordinal);",
        ["ix_library_recent_baseline_media_id"] = "CREATE INDEX IF NOT EXISTS ix_library_recent_baseline_media_id ON library_recent_baseline(media_id);",
        ["ix_catalog_changes_scope"] = "CREATE INDEX IF NOT EXISTS ix_catalog_changes_scope ON catalog_changes(scope_key,revision);",
        ["ix_operation_journal_recent"] = "CREATE INDEX IF NOT EXISTS ix_operation_journal_recent ON operation_journal(created_ticks DESC);",
        ["ix_operation_journal_recovery"] = "CREATE INDEX IF NOT EXISTS ix_operation_journal_recovery ON operation_journal(state,created_ticks);"
    };

    /// <summary>
    /// Adds time to the key's running total and records the id in its set, which counts each id
    /// once. Calling it with 30 and then 15 for id "a" gives (45, {a}). The tuple is a value, so
    /// writing it back is what keeps the new seconds.
    /// </summary>
    internal static void Add(Dictionary<string, (double seconds, HashSet<string> ids)> target, string key, double time, string id)
    {
        if (!target.TryGetValue(key, out var value)) value = (0, []);
        value.seconds += time;
        value.ids.Add(id);
        target[key] = value;
    }

    /// <summary>
    /// Null gives an empty array; "Ann, Bob,,ann" gives ["Ann", "Bob"], where the first spelling of
    /// a name wins.
    /// </summary>
    internal static string[] SplitPeople(string? value) => (value ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    private sealed record SavedProgress(string EntityKey, long Position, long Duration, bool Watched, long UpdatedTicks);
    private sealed class WatchCompletionState
    {
        public string CompletedSessionId { get; set; } = "";
        public long MaximumPosition { get; set; }
        public long CycleMaximumPosition { get; set; }
        public long CyclePlayedMilliseconds { get; set; }
        public bool AwaitingReplay { get; set; }
    }
    private sealed class InvalidWatchAggregateException : Exception;
}
