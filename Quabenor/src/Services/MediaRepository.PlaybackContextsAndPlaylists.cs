/*
 * Persists and loads catalog data in SQLite: verified person evidence, batched playback identity
 * and titles for file paths, custom playlists with their ordered media rows, and a check that a
 * relocation target path holds no other entity's data. Public entry points open their own
 * connection through QuabenorCatalogDatabase, while WritePlaylist and DestinationIsEmpty run
 * inside a connection and transaction supplied by the caller. ReadPlaylists builds
 * session.CustomPlaylists and also records each playlist as an ordinal-prefixed JSON snapshot in
 * _savedPlaylists.
 */
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// Persists one evidence-backed TMDB person payload. Empty/absent sources are
    /// ignored so stale placeholders cannot erase previous verified data.
    /// </summary>
    public void SavePersonSourceEvidence(int personId, string field, string language, SourceDataEvidence evidence)
    {
        // Ids of zero or below and unverified evidence return before any database work, so nothing
        // is written and no trace or event is raised.
        if (personId <= 0 || !SourceData.IsVerified(evidence)) return;
        // Profile and Portrait evidence is stored under the language "*", so one image record is
        // shared by every language; other fields are keyed by their normalized language.
        language = field is "Profile" or "Portrait" ? "*" : TmdbPersonStore.NormalizeLanguage(language);
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var command = connection.CreateCommand()) {
            // The upsert only replaces an existing row when the incoming verified_ticks is at
            // least the stored value. Equal ticks overwrite, and older evidence leaves the row
            // untouched.
            command.CommandText = """
                INSERT INTO person_source_data(person_id,field,language,payload,verified_ticks)
                VALUES($id,$field,$language,$payload,$ticks)
                ON CONFLICT(person_id,field,language) DO UPDATE SET payload=excluded.payload,verified_ticks=excluded.verified_ticks
                WHERE excluded.verified_ticks>=person_source_data.verified_ticks;
                """;
            command.Parameters.AddWithValue("$id", personId);
            command.Parameters.AddWithValue("$field", field);
            command.Parameters.AddWithValue("$language", language);
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(evidence));
            command.Parameters.AddWithValue("$ticks", evidence.VerifiedUtc.Ticks);
            // Zero affected rows means the WHERE clause rejected older evidence, so the trace and
            // the PersonChanged event are skipped.
            if (command.ExecuteNonQuery() == 0) return;
        }
        // Any availability other than Unavailable or Available is traced as a failed sync, even
        // though the row was persisted.
        BackgroundSchedulerTrace.Event(evidence.Availability switch {
            SourceDataAvailability.Unavailable => "PERSON_SYNC_DATA_UNAVAILABLE_AT_SOURCE",
            SourceDataAvailability.Available => "PERSON_SYNC_DATA_AVAILABLE",
            _ => "PERSON_SYNC_FAILED"
        }, $"person={personId} field={field} source=TMDB persisted=true");
        // The event is raised after the connection has been disposed, so handlers that read the
        // catalog see the committed row.
        PersonChanged?.Invoke(personId);
    }

    /// <summary>
    /// Loads the whole evidence set for the person and language and picks the field; a missing
    /// field yields the type's default value.
    /// </summary>
    public SourceDataEvidence LoadPersonSourceEvidence(int personId, string field, string language)
        => LoadPersonSourceEvidenceSet(personId, language).GetValueOrDefault(field);

    /// <summary>
    /// Resolves identity and correct titles for many current paths with one query.
    /// Movie display titles are movie-scoped; episode titles remain episode-scoped.
    /// </summary>
    public IReadOnlyDictionary<string, PlaybackMediaContext> LoadPlaybackContexts(
        IEnumerable<string> files, string episodeFormat = "Épisode {0}")
    {
        // Blank paths are dropped, and the rest are made absolute and deduplicated ignoring case.
        // For example, "a.mkv" and "A.MKV" in the same folder become one entry.
        string[] requested = files.Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The result is keyed case-insensitively, so a caller can look up a path with a different
        // casing from the one the reader returned.
        var contexts = new Dictionary<string, PlaybackMediaContext>(StringComparer.OrdinalIgnoreCase);
        // Empty input returns an empty dictionary without opening a connection.
        if (requested.Length == 0) return contexts;
        long started = Stopwatch.GetTimestamp();
        using (var connection = QuabenorCatalogDatabase.OpenConnection())
        using (var transaction = connection.BeginTransaction(true)) {
            // Chunks of 400 paths bound the number of bound parameters in each statement. For
            // example, 1000 paths run as three queries of 400, 400 and 200.
            foreach (string[] chunk in requested.Chunk(400)) {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Builds one row constructor per path. Three paths give "(@p0),(@p1),(@p2)", which
                // become the rows of the requested CTE.
                var placeholders = chunk.Select((_, i) => $"(@p{i})");
                // The reader below depends on this column order: 0 path, 1 media id, 2 series id,
                // 3 season, 4 episode, 5 type, 6 display title, 7 to 9 JSON titles, 10 to 12
                // canonical path and titles, 13 work id. Every join is LEFT, so each requested
                // path yields a row even when it is unknown. json_valid keeps malformed payloads
                // from failing the query.
                command.CommandText = "WITH requested(file_path) AS (VALUES " + string.Join(',', placeholders) + """
                    )
                    SELECT r.file_path, e.media_id, m.series_tmdb_id, m.season_number,
                           m.episode_number, m.media_type, m.display_title,
                           CASE WHEN json_valid(m.summary_payload)
                             THEN json_extract(m.summary_payload,'$.SecondaryText') END,
                           CASE WHEN json_valid(m.payload)
                             THEN json_extract(m.payload,'$.SecondaryText') END,
                           CASE WHEN json_valid(m.payload)
                             THEN json_extract(m.payload,'$.DisplayTitle') END,
                           canonical.file_path, common.display_title,
                           CASE WHEN json_valid(common.payload)
                             THEN json_extract(common.payload,'$.DisplayTitle') END,
                           work.work_id
                    FROM requested r
                    LEFT JOIN media_entities e ON e.file_path=r.file_path
                    LEFT JOIN media_metadata m ON m.file_path=r.file_path
                    LEFT JOIN movie_versions version ON version.version_id=e.media_id
                    LEFT JOIN movie_works work ON work.work_id=version.work_id
                    LEFT JOIN media_entities canonical ON canonical.media_id=work.canonical_media_id
                    LEFT JOIN media_metadata common ON common.file_path=canonical.file_path
                      AND common.media_type='movie' COLLATE NOCASE;
                    """;
                for (int i = 0; i < chunk.Length; i++) command.Parameters.AddWithValue($"@p{i}", chunk[i]);
                using var reader = command.ExecuteReader();
                while (reader.Read()) {
                    // Text turns NULLs into empty strings, so a path with no metadata row has an
                    // empty type and falls through to the episode branch.
                    string path = Text(reader, 0), type = Text(reader, 5);
                    string canonicalPath = Text(reader, 10);
                    string titleSource;
                    // A path takes the movie branch when it belongs to a movie work with a
                    // canonical entry, or when it is typed as a movie itself.
                    if (canonicalPath.Length > 0 || string.Equals(type, "movie", StringComparison.OrdinalIgnoreCase)) {
                        // A non-canonical version borrows the canonical entry's title, with the
                        // indexed display title winning over the payload's. The canonical file
                        // itself skips this step and uses its own title.
                        string title = canonicalPath.Length > 0 && !string.Equals(path, canonicalPath, StringComparison.OrdinalIgnoreCase)
                            ? FirstPlaybackTitle(Text(reader, 11), Text(reader, 12)) : string.Empty;
                        titleSource = "sql.movie.canonical_title";
                        if (title.Length == 0) {
                            // Only rows typed as movie fall back to their own title. A version
                            // whose own type is not movie ends with an empty title and the source
                            // sql.movie.no_title.
                            title = string.Equals(type, "movie", StringComparison.OrdinalIgnoreCase)
                                ? FirstPlaybackTitle(Text(reader, 6), Text(reader, 9))
                                : string.Empty;
                            titleSource = title.Length > 0 ? "sql.movie.display_title" : "sql.movie.no_title";
                        }
                        // Movie contexts carry no series, season or episode. MovieMetadataPath
                        // points at the canonical file when one exists, so metadata is read from
                        // the work rather than the individual version.
                        contexts[path] = new PlaybackMediaContext(
                            Text(reader, 1), null, string.Empty, null, null, string.Empty, title, path, titleSource) {
                                MovieMetadataPath = canonicalPath.Length > 0 ? canonicalPath : path,
                                MovieWorkId = Text(reader, 13)
                            };
                        continue;
                    }
                    string seriesTitle = Text(reader, 6);
                    // Season and episode start from the stored metadata but are replaced by
                    // numbers parsed from the path when parsing succeeds. TrySeason's season takes
                    // precedence over the one from TryNumbers.
                    int? season = Null(reader, 3), episode = Null(reader, 4);
                    if (LocalEpisodeStructure.TryNumbers(path, out int localSeason, out int localEpisode)) {
                        season = LocalEpisodeStructure.TrySeason(path, out int compoundSeason)
                            ? compoundSeason : localSeason;
                        episode = localEpisode;
                    }
                    string? name = null;
                    string formatted = seriesTitle;
                    // A NULL type column means no metadata row matched, and the title source
                    // records this.
                    titleSource = reader.IsDBNull(5) ? "sql.no_metadata" : "sql.metadata";
                    // Only non-null, non-negative episode numbers get an episode title. Otherwise
                    // formatted stays the raw display title and name stays null.
                    if (episode is >= 0) {
                        titleSource = "sql.no_episode_title";
                        // Candidates are tried in order: payload SecondaryText, summary
                        // SecondaryText, then payload DisplayTitle and the display title, with the
                        // last two only for rows typed as episode. The first one NormalizeName
                        // accepts wins; if none is accepted, the source stays
                        // sql.no_episode_title.
                        foreach ((string? indexed, string source) in new[] {
                            (Text(reader, 8), "sql.payload.SecondaryText"),
                            (Text(reader, 7), "sql.summary.SecondaryText"),
                            (string.Equals(type, "episode", StringComparison.OrdinalIgnoreCase) ? Text(reader, 9) : null, "sql.payload.DisplayTitle"),
                            (string.Equals(type, "episode", StringComparison.OrdinalIgnoreCase) ? Text(reader, 6) : null, "sql.DisplayTitle")
                        }) {
                            name = EpisodeTitleResolver.NormalizeName(
                                indexed, episode.Value);
                            if (name != null) { titleSource = source; break; }
                        }
                        // Format receives a null name when no candidate passed, and the formatting
                        // is left to the resolver.
                        formatted = EpisodeTitleResolver.Format(episode.Value, name, episodeFormat);
                    }
                    contexts[path] = new PlaybackMediaContext(
                        Text(reader, 1), Null(reader, 2),
                        EpisodeTitleResolver.SeriesTitle(Text(reader, 6)),
                        season, episode, name ?? string.Empty,
                        formatted,
                        path, titleSource);
                }
            }
            // Commit ends the read transaction; the timing below covers every chunk plus the
            // commit.
            transaction.Commit();
            double elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // SQL_SLOW_QUERY is reported once per call when the whole batch takes 100 ms or more,
            // with rows set to the number of contexts built.
            if (elapsed >= 100)
                Diagnostic?.Invoke("SQL_SLOW_QUERY",
                    $"operation=playback.identity_title " +
                    $"tables=media_entities,media_metadata rows={contexts.Count} duration_ms={elapsed:0.0}");
        }
        return contexts;
    }

    /// <summary>A text column, empty when it is NULL.</summary>
    private static string Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Returns null for a NULL column and otherwise reads the value as a 32-bit integer.
    /// </summary>
    private static int? Null(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    /// <summary>
    /// The indexed title wins when it has any non-whitespace text; otherwise the payload title is
    /// used, possibly empty. For example, ("  ", " X ") gives "X".
    /// </summary>
    private static string FirstPlaybackTitle(string indexedTitle, string payloadTitle)
    {
        if (!string.IsNullOrWhiteSpace(indexedTitle)) return indexedTitle.Trim();
        return payloadTitle.Trim();
    }

    /// <summary>
    /// Upserts one playlist row and replaces all of its media rows, using the caller's transaction
    /// so a batch of playlists succeeds or fails together.
    /// </summary>
    private static void WritePlaylist(
        SqliteConnection connection, SqliteTransaction transaction,
        CustomPlaylistData playlist, int ordinal)
    {
        // Playlists without an id are skipped entirely, because the id is the key for both tables.
        if (string.IsNullOrWhiteSpace(playlist.Id)) return;
        // Only the listed properties are copied into the stored payload. The media lists are not
        // copied, because the entries are stored as rows in playlist_media.
        var metadata = new CustomPlaylistData {
            Id = playlist.Id, Name = playlist.Name, LibraryName = playlist.LibraryName,
            ShowInLibrary = playlist.ShowInLibrary,
            IsTemporaryTestPlaylist = playlist.IsTemporaryTestPlaylist,
            CustomImagePath = playlist.CustomImagePath, Kind = playlist.Kind,
            SmartRules = playlist.SmartRules,
            SmartSortCriterion = playlist.SmartSortCriterion,
            SmartSortDescending = playlist.SmartSortDescending,
            CreatedUtc = playlist.CreatedUtc, ModifiedUtc = playlist.ModifiedUtc
        };
        using (var command = connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO custom_playlists(playlist_id, ordinal, payload)
                VALUES($id, $ordinal, $payload)
                ON CONFLICT(playlist_id) DO UPDATE SET
                    ordinal=excluded.ordinal, payload=excluded.payload;
                """;
            command.Parameters.AddWithValue("$id", playlist.Id);
            command.Parameters.AddWithValue("$ordinal", ordinal);
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(metadata));
            command.ExecuteNonQuery();
        }
        // Existing entries are deleted before the new ones are inserted, so the stored list always
        // matches the playlist exactly, including removals.
        using (var delete = connection.CreateCommand()) {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM playlist_media WHERE playlist_id = $id;";
            delete.Parameters.AddWithValue("$id", playlist.Id);
            delete.ExecuteNonQuery();
        }
        // Smart playlists store no entries. Otherwise MediaItems is used when it is non-empty, and
        // MediaPaths is the fallback with every path stamped with CreatedUtc; a null MediaPaths
        // yields nothing.
        IEnumerable<(string Path, DateTime Added)> paths =
            playlist.Kind == "SmartPlaylist"
                ? [] : playlist.MediaItems is { Count: > 0 } ? playlist.MediaItems
                    .Select(item => (item.Path, item.AddedUtc))
                    : (playlist.MediaPaths ?? []).Select(path => (path, playlist.CreatedUtc));
        using (var insert = connection.CreateCommand()) {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO playlist_media(playlist_id, ordinal, media_id,
                    location, added_ticks)
                VALUES($playlist, $ordinal, $media, $location, $added);
                """;
            insert.Parameters.AddWithValue("$playlist", playlist.Id);
            // The parameters are created once and reassigned for each row, so the same command is
            // reused for every insert.
            var ordinalParameter = insert.Parameters.Add("$ordinal", SqliteType.Integer);
            var mediaParameter = insert.Parameters.Add("$media", SqliteType.Text);
            var pathParameter = insert.Parameters.Add("$location", SqliteType.Text);
            var addedParameter = insert.Parameters.Add("$added", SqliteType.Integer);
            // Ordinals are renumbered from zero after blank paths are filtered out. For example,
            // ["a", "", "b"] is stored as a:0 and b:1.
            int nextOrdinal = 0;
            foreach ((string path, DateTime added) in paths.Where(item => !string.IsNullOrWhiteSpace(item.Path))) {
                ordinalParameter.Value = nextOrdinal++;
                // An unresolved path stores a NULL media id. The location is always stored, so
                // reading can fall back to it.
                mediaParameter.Value = (object?)ResolveLocalMediaId(connection, transaction, path) ?? DBNull.Value;
                pathParameter.Value = path;
                addedParameter.Value = added.Ticks;
                insert.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Reads in two passes: playlist payloads in ordinal order, then their entries grouped by
    /// playlist. The second pass attaches entries to the playlists built by the first.
    /// </summary>
    private void ReadPlaylists(SqliteConnection connection, PlayerSession session)
    {
        var playlists = new List<CustomPlaylistData>();
        var playlistById = new Dictionary<string, CustomPlaylistData>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT playlist_id, payload FROM custom_playlists ORDER BY ordinal;";
            using var reader = command.ExecuteReader();
            // Rows whose payload fails to deserialize or is JSON null are skipped silently, so one
            // corrupt playlist does not block the others.
            while (reader.Read())
                try {
                    var playlist = JsonSerializer.Deserialize<CustomPlaylistData>(reader.GetString(1));
                    if (playlist is null) continue;
                    // The id from the key column overrides any id in the payload, and both media
                    // lists are reset before the entries are attached.
                    playlist.Id = reader.GetString(0);
                    playlist.MediaPaths = [];
                    playlist.MediaItems = [];
                    playlists.Add(playlist);
                    playlistById[playlist.Id] = playlist;
                } catch (JsonException) { }
        }
        using (var command = connection.CreateCommand()) {
            // COALESCE prefers the linked entity's current file path, so relinked media appear at
            // their new location; the stored location is used when there is no link.
            command.CommandText = """
                SELECT p.playlist_id,
                       COALESCE(e.file_path, p.location), p.added_ticks
                FROM playlist_media AS p
                LEFT JOIN media_entities AS e ON e.media_id = p.media_id
                ORDER BY p.playlist_id, p.ordinal;
                """;
            using var reader = command.ExecuteReader();
            // Entries for unknown playlist ids or for smart playlists are ignored.
            while (reader.Read())
                if (playlistById.TryGetValue(reader.GetString(0), out var playlist)
                    && playlist.Kind != "SmartPlaylist") {
                    string path = reader.GetString(1);
                    playlist.MediaPaths.Add(path);
                    // Stored ticks are clamped into DateTime's valid range, so an out-of-range
                    // value cannot make the constructor throw.
                    playlist.MediaItems.Add(new CustomPlaylistMediaData {
                        Path = path,
                        AddedUtc = new DateTime(Math.Clamp(reader.GetInt64(2), DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc)
                    });
                }
        }
        session.CustomPlaylists = playlists;
        // Records a snapshot per playlist as "ordinal:json", keyed case-insensitively by id. For
        // example, the second playlist read is stored as "1:{...}".
        _savedPlaylists = playlists.Select((playlist, ordinal) => (playlist.Id, Payload: $"{ordinal}:{JsonSerializer.Serialize(playlist)}"))
            .ToDictionary(item => item.Id, item => item.Payload, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Relink is allowed only into an empty catalog namespace.</summary>
    internal bool CanRelocateTo(string mediaId, string newPath)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        // The transaction is disposed without a commit, because the check only reads.
        using var transaction = connection.BeginTransaction(true);
        return DestinationIsEmpty(connection, transaction, mediaId, newPath);
    }

    /// <summary>
    /// Returns true unless another entity at the path carries metadata, cast, user state, progress,
    /// playlist entries, watch history, aliases or a movie version. An entity at the path with none
    /// of these still counts as empty, and the source's own id is excluded.
    /// </summary>
    private static bool DestinationIsEmpty(
        SqliteConnection connection, SqliteTransaction transaction,
        string sourceId, string path)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1 FROM media_entities e WHERE e.file_path=$path AND e.media_id<>$id AND (
              EXISTS(SELECT 1 FROM media_metadata WHERE file_path=$path) OR
              EXISTS(SELECT 1 FROM media_cast WHERE file_path=$path) OR
              EXISTS(SELECT 1 FROM media_user_state WHERE media_id=e.media_id) OR
              EXISTS(SELECT 1 FROM media_progress WHERE media_id=e.media_id OR location=$path) OR
              EXISTS(SELECT 1 FROM playlist_media WHERE media_id=e.media_id OR location=$path) OR
              EXISTS(SELECT 1 FROM watch_intervals WHERE media_id=e.media_id) OR
              EXISTS(SELECT 1 FROM watch_media_aliases WHERE media_id=e.media_id OR old_media_id=e.media_id) OR
              EXISTS(SELECT 1 FROM movie_versions WHERE version_id=e.media_id)) LIMIT 1
            """;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$id", sourceId);
        // ExecuteScalar returns null when no row matched, which means no conflicting data was
        // found.
        return command.ExecuteScalar() is null;
    }
}
