/*
 * Computes watch statistics for one period from the SQLite catalog and saves them. It first reads
 * library membership, media metadata and progress, daily played time, completed viewings and watch
 * groups, all inside one deferred read transaction. It then folds these into totals, ranked
 * dimensions, series progress, remaining time and rewatch lists. Once that transaction is
 * committed, a second transaction stores the snapshot as JSON under a per-period catalog_state
 * key, raises the stored longest-session mark for the unbounded period, and trims the stored
 * reports to the newest twelve. SplitValues, AddDimension and Ranks turn played time into the
 * genre, director and library rankings.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// Queries run in a fixed order: membership, media, per-media period time, lifetime/year/month
    /// totals, days, viewings, longest group, first day. The dictionaries built by the earlier
    /// queries are then used to aggregate the later results. Cancellation is checked inside the
    /// long read loops.
    /// </summary>
    private WatchStatisticsSnapshot ReadWatchStatisticsCore(StatisticsPeriod period,
        IReadOnlyList<MediaLibraryData> libraries, CancellationToken token)
    {
        // A running restore ends the read with OperationCanceledException, the same exception type
        // that the token checks below throw.
        if (QuabenorBackupService.RestorationInProgress) throw new OperationCanceledException();
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        EnsureWatchAggregates(connection, token, false);
        // Every SELECT below runs inside this single transaction, so all of them read one
        // consistent view of the catalog.
        using var transaction = connection.BeginTransaction(deferred: true);
        // The token is read in the same transaction as the statistics. It is copied into the
        // snapshot and passed to the actor query.
        string sourceToken = ReadStatisticsSourceToken(connection, transaction);
        // When several libraries share a key, only the first one for that key is kept.
        var librariesByKey = libraries.GroupBy(LibraryIndexStore.GetLibraryKey).ToDictionary(group => group.Key, group => group.First());
        // File paths are matched case-insensitively to their library.
        var membership = new Dictionary<string, MediaLibraryData>(StringComparer.OrdinalIgnoreCase);
        using (var command = StatsCommand(connection, transaction, "SELECT library_key,file_path FROM library_files ORDER BY library_key,ordinal;"))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // Rows whose library key is not among the given libraries are skipped. Because
                // rows arrive ordered by key then ordinal and TryAdd keeps the first entry, a file
                // listed in several libraries belongs to the first one met.
                if (librariesByKey.TryGetValue(reader.GetString(0), out var library)) membership.TryAdd(reader.GetString(1), library);
            }
        var media = new Dictionary<string, StatsMedia>();
        int invalidMetadata = 0;
        // The canonical work's metadata row is used when its tmdb_id>0, otherwise the file's own
        // row. json_extract with three paths returns a JSON array holding Genres, Directors and
        // RuntimeMinutes in that order. Season and episode numbers always come from the file's own
        // row. Position, duration and watched are each taken as a separate MAX over progress rows.
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT e.media_id,e.file_path,
                   CASE WHEN json_valid(COALESCE(common.payload,own.payload))
                   THEN json_extract(COALESCE(common.payload,own.payload),
                       '$.Genres','$.Directors','$.RuntimeMinutes') ELSE NULL END,
                   COALESCE(p.position_ms,0),COALESCE(p.duration_ms,0),COALESCE(p.is_watched,0),
                   COALESCE(v.work_id,e.media_id),COALESCE(common.media_type,own.media_type),
                   COALESCE(common.series_tmdb_id,own.series_tmdb_id),
                   own.season_number,own.episode_number,
                   COALESCE(common.display_title,own.display_title)
            FROM media_entities e
            LEFT JOIN movie_versions v ON v.version_id=e.media_id
            LEFT JOIN movie_works w ON w.work_id=v.work_id
            LEFT JOIN media_entities canonical ON canonical.media_id=w.canonical_media_id
            LEFT JOIN media_metadata common ON common.file_path=canonical.file_path AND common.tmdb_id>0
            LEFT JOIN media_metadata own ON own.file_path=e.file_path
            LEFT JOIN (SELECT media_id,MAX(position_ms) position_ms,MAX(duration_ms) duration_ms,
                              MAX(is_watched) is_watched FROM media_progress GROUP BY media_id) p
                   ON p.media_id=e.media_id
            ;
            """))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                TmdbMediaMetadata? metadata = null;
                try
                {
                    // A NULL here means either invalid JSON or no metadata row, and metadata stays
                    // null. Inside the array, a non-string genre or director becomes "" and a
                    // non-integer runtime becomes null.
                    if (!reader.IsDBNull(2))
                    {
                        using var raw = JsonDocument.Parse(reader.GetString(2));
                        var root = raw.RootElement;
                        metadata = new()
                        {
                            Genres = root[0].ValueKind == JsonValueKind.String ? root[0].GetString() ?? "" : "",
                            Directors = root[1].ValueKind == JsonValueKind.String ? root[1].GetString() ?? "" : "",
                            RuntimeMinutes = root[2].ValueKind == JsonValueKind.Number &&
                                root[2].TryGetInt32(out int runtime) ? runtime : null,
                            MediaType = reader.IsDBNull(7) ? "" : reader.GetString(7),
                            SeriesTmdbId = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                            SeasonNumber = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                            EpisodeNumber = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                            DisplayTitle = reader.IsDBNull(11) ? "" : reader.GetString(11)
                        };
                    }
                }
                catch (JsonException)
                {
                }
                // This count covers both missing payloads and payloads that failed to parse in the
                // catch above.
                if (metadata == null) invalidMetadata++;
                // Files outside the current libraries leave library null, which selects the
                // fallback label below.
                membership.TryGetValue(reader.GetString(1), out var library);
                long duration = reader.GetInt64(4);
                // Without a stored duration, runtime is used instead: 95 minutes gives 95 × 60,000
                // = 5,700,000 ms. A negative runtime clamps to 0.
                if (duration <= 0) duration = Math.Max(0, metadata?.RuntimeMinutes ?? 0) * 60_000L;
                var item = new StatsMedia(reader.GetString(0), reader.GetString(1), metadata,
                    reader.GetInt64(3), duration, reader.GetInt64(5) != 0,
                    library?.Name ?? "Hors médiathèque actuelle", library?.Type ?? "",
                    reader.GetString(6));
                media[item.Id] = item;
            }
        var playedByMedia = new Dictionary<string, long>();
        var days = new List<StatisticsRow>();
        long total = 0, allTime = 0, year = 0, month = 0;
        var now = DateTime.Today;
        // Days are "yyyy-MM-dd" strings, so the BETWEEN comparisons in SQL order them like dates.
        // Year and month bounds use the local calendar.
        string yearStart = new DateTime(now.Year, 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string monthStart = new DateTime(now.Year, now.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT media_id,SUM(played_ms) FROM watch_daily
            WHERE local_day BETWEEN $from AND $through GROUP BY media_id;
            """,
            ("$from", period.FromDay), ("$through", period.ThroughDay)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                long played = reader.GetInt64(1);
                // One negative per-media sum aborts the whole computation rather than skewing the
                // totals.
                if (played < 0) throw new InvalidWatchAggregateException();
                playedByMedia[reader.GetString(0)] = played;
                total += played;
            }
        // These three totals ignore the selected period: they cover all time, the current year
        // through today, and the current month through today. COALESCE yields 0 when watch_daily
        // is empty.
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT COALESCE(SUM(played_ms),0),
                   COALESCE(SUM(CASE WHEN local_day BETWEEN $year AND $today THEN played_ms ELSE 0 END),0),
                   COALESCE(SUM(CASE WHEN local_day BETWEEN $month AND $today THEN played_ms ELSE 0 END),0)
            FROM watch_daily;
            """, ("$year", yearStart), ("$month", monthStart), ("$today", today)))
        using (var reader = command.ExecuteReader())
            if (reader.Read())
            {
                allTime = reader.GetInt64(0);
                year = reader.GetInt64(1);
                month = reader.GetInt64(2);
            }
        // Each measured day carries its played time and its count of completed viewings. Days that
        // have viewings but no watch_daily row are not listed.
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT d.local_day,SUM(d.played_ms),COALESCE(v.count,0) FROM watch_daily d
            LEFT JOIN (SELECT local_day,COUNT(*) count FROM watch_viewings GROUP BY local_day) v
                  ON v.local_day=d.local_day
            WHERE d.local_day BETWEEN $from AND $through GROUP BY d.local_day ORDER BY d.local_day;
            """, ("$from", period.FromDay), ("$through", period.ThroughDay)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                days.Add(new StatisticsRow(reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2), "", 0));
        // Genre and director names merge case-insensitively, while library names are compared
        // ordinally.
        var genres = new Dictionary<string, (double Value, HashSet<string> Ids)>(StringComparer.OrdinalIgnoreCase);
        var directors = new Dictionary<string, (double Value, HashSet<string> Ids)>(StringComparer.OrdinalIgnoreCase);
        var libraryItems = new Dictionary<string, (double Value, HashSet<string> Ids)>();
        int viewings = 0, movieViewings = 0, rewatches = 0;
        var measuredMovies = new HashSet<string>();
        var measuredEpisodes = new HashSet<string>();
        var mediaViewings = new Dictionary<string, int>();
        // Viewings are numbered across all history, partitioned by series:season:episode for
        // episodes and by work (or media) id otherwise. The period filter applies only after
        // numbering. Example: a film first completed before the period and twice within it yields
        // count 2 and repeats 2.
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT media_id,COUNT(*),SUM(CASE WHEN viewing_number>1 THEN 1 ELSE 0 END)
            FROM (
                SELECT measured.media_id,measured.local_day,
                    ROW_NUMBER() OVER (
                        PARTITION BY CASE WHEN own.series_tmdb_id>0 AND own.episode_number IS NOT NULL
                            THEN 'episode:'||own.series_tmdb_id||':'||own.season_number||':'||own.episode_number
                            ELSE COALESCE(v.work_id,measured.media_id) END
                        ORDER BY measured.completed_ticks,measured.viewing_id) viewing_number
                FROM watch_viewings measured
                LEFT JOIN movie_versions v ON v.version_id=measured.media_id
                LEFT JOIN media_entities e ON e.media_id=measured.media_id
                LEFT JOIN media_metadata own ON own.file_path=e.file_path
            ) WHERE local_day BETWEEN $from AND $through GROUP BY media_id;
            """,
            ("$from", period.FromDay), ("$through", period.ThroughDay)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                string id = reader.GetString(0);
                int count = reader.GetInt32(1);
                int repeats = reader.GetInt32(2);
                viewings += count;
                // The total counts every viewing, but only media found in the catalog contribute
                // to the movie and episode figures.
                if (media.TryGetValue(id, out var mediaItem))
                {
                    if (mediaItem.Movie)
                    {
                        movieViewings += count;
                        measuredMovies.Add(mediaItem.WorkId);
                    }
                    // This uses the same episode identity as the SQL partition, so several copies
                    // of one episode count once.
                    if (mediaItem.Episode) measuredEpisodes.Add(mediaItem.Metadata?.SeriesTmdbId is > 0
                        ? $"{mediaItem.Metadata.SeriesTmdbId}:{mediaItem.Metadata.SeasonNumber}:{mediaItem.Metadata.EpisodeNumber}" : mediaItem.Id);
                }
                rewatches += repeats;
                // Only media with at least one repeat enter the rewatch list.
                if (repeats > 0) mediaViewings[id] = repeats;
            }
        long longest;
        // A session is the sum of played_ms per group_id within the period. The longest one is
        // kept, or 0 when none exist.
        using (var command = StatsCommand(connection, transaction,
            """
            SELECT COALESCE(MAX(ms),0) FROM
            (SELECT SUM(played_ms) ms FROM watch_groups WHERE local_day BETWEEN $from AND $through GROUP BY group_id);
            """, ("$from", period.FromDay), ("$through", period.ThroughDay)))
            longest = Convert.ToInt64(command.ExecuteScalar());
        string firstDay;
        // The earliest measured day is taken over all time and is "" when nothing has been
        // recorded.
        using (var command = StatsCommand(connection, transaction, "SELECT COALESCE(MIN(local_day),'') FROM watch_daily;"))
            firstDay = command.ExecuteScalar()?.ToString() ?? "";
        foreach (var (id, played) in playedByMedia)
        {
            token.ThrowIfCancellationRequested();
            media.TryGetValue(id, out var item);
            var mediaGenres = SplitValues(item?.Metadata?.Genres);
            if (mediaGenres.Length == 0) mediaGenres = ["Genre non renseigné"];
            // Played time is split evenly across genres: 90 minutes over 3 genres adds 30 minutes
            // to each. Media with no genre go to a placeholder.
            foreach (var raw in mediaGenres) AddDimension(genres, raw, played / (double)mediaGenres.Length, id);
            // The library gets the full played time. Ids missing from media fall under the
            // removed-media label.
            AddDimension(libraryItems, item?.Library ?? "Média retiré du catalogue", played, id);
            // Only media played for at least one minute credit their directors, and each director
            // receives the full played time.
            if (played >= 60_000)
                foreach (var raw in SplitValues(item?.Metadata?.Directors)) AddDimension(directors, raw, played, id);
        }
        var actors = ReadActorWatchStatistics(connection, transaction, period, sourceToken, token);
        // Only media with some progress, a known duration (stored or from runtime) or a watched
        // flag are considered from here on.
        var mediaItems = media.Values.Where(item => item.Duration > 0 || item.Position > 0 || item.Watched).ToArray();
        // Completed movies are counted per work, so several watched versions of one film count
        // once.
        int completedMovies = mediaItems.Where(item => item.Movie && item.Watched).Select(item => item.WorkId).Distinct().Count();
        // Copies of one episode merge into a single group. The group is watched if any copy is,
        // and position and duration are each the maximum over the copies.
        var episodeGroups = mediaItems.Where(item => item.Episode).GroupBy(item => item.Metadata?.SeriesTmdbId is > 0
            ? $"{item.Metadata.SeriesTmdbId}:{item.Metadata.SeasonNumber}:{item.Metadata.EpisodeNumber}" : item.Id)
            .Select(group => new
            {
                Item = group.First(),
                Watched = group.Any(item => item.Watched),
                Position = group.Max(item => item.Position),
                Duration = group.Max(item => item.Duration)
            }).ToArray();
        int watchedEpisodes = episodeGroups.Count(item => item.Watched);
        var series = new List<StatisticsRow>();
        int completedSeries = 0;
        double remaining = 0;
        int unknownDurations = 0;
        // Each series with a TMDB id counts as completed when every known episode group is
        // watched. Otherwise it is listed if anything is watched or started: 3 of 10 gives "3 /
        // 10" and 30%. Each unwatched episode, started or not, adds its duration minus position to
        // the remaining time, or counts as unknown when it has no duration.
        foreach (var run in episodeGroups.Where(item => item.Item.Metadata?.SeriesTmdbId is > 0)
            .GroupBy(item => item.Item.Metadata?.SeriesTmdbId))
        {
            var items = run.ToArray();
            int watched = items.Count(item => item.Watched);
            if (watched == items.Length) completedSeries++;
            else if (items.Any(item => item.Watched || item.Position > 0))
            {
                // The title comes from the first episode group, with a trailing " — SxxEyy…"
                // marker removed.
                string title = Regex.Replace(items[0].Item.Title, @"\s—\sS\d{1,3}E\d{1,4}.*$", "", RegexOptions.CultureInvariant);
                series.Add(new(title, 0, watched, $"{watched} / {items.Length} épisodes locaux — {watched * 100.0 / items.Length:0}%", watched * 100.0 / items.Length));
                foreach (var item in items.Where(item => !item.Watched))
                    if (item.Duration > 0) remaining += Math.Max(0, item.Duration - item.Position); else unknownDurations++;
            }
        }
        // For each work, the unwatched version with the greatest position stands for that movie.
        var startedMovies = mediaItems.Where(item => item.Movie && !item.Watched && item.Position > 0)
            .GroupBy(item => item.WorkId).Select(group => group.OrderByDescending(item => item.Position).First()).ToArray();
        foreach (var item in startedMovies)
            if (item.Duration > 0) remaining += Math.Max(0, item.Duration - item.Position); else unknownDurations++;
        // Started episodes without a series id are not covered by the series loop, so their
        // remaining time is added here.
        foreach (var item in episodeGroups.Where(item => item.Item.Metadata?.SeriesTmdbId is not > 0 && !item.Watched && item.Position > 0))
            if (item.Duration > 0) remaining += Math.Max(0, item.Duration - item.Position); else unknownDurations++;
        // Started items are counted once per movie work, once per episode group (with or without a
        // series), and once per other media item.
        int started = startedMovies.Length + episodeGroups.Count(item => !item.Watched && item.Position > 0)
            + mediaItems.Count(item => !item.Movie && !item.Episode && !item.Watched && item.Position > 0);
        foreach (var item in mediaItems.Where(item => !item.Movie && !item.Episode && !item.Watched && item.Position > 0))
            if (item.Duration > 0) remaining += Math.Max(0, item.Duration - item.Position); else unknownDurations++;
        // Months and years sum the listed days by the first 7 ("yyyy-MM") or 4 ("yyyy")
        // characters of their date, in date order.
        List<StatisticsRow> Buckets(int length) => days
            .GroupBy(day => day.Name[..Math.Min(length, day.Name.Length)], StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new StatisticsRow(group.Key, group.Sum(day => day.Milliseconds), group.Sum(day => day.Count)))
            .ToList();
        // IncompleteMetadata also counts played ids that have no media row. Series keeps the 50
        // highest percentages, and the rewatch list is ordered by repeat count.
        var snapshot = new WatchStatisticsSnapshot
        {
            CalculatedUtc = DateTime.UtcNow, PeriodKey = period.Key, TotalMilliseconds = total, SourceToken = sourceToken,
            DistinctActors = actors.DistinctActors, AllTimeMilliseconds = allTime, YearMilliseconds = year, MonthMilliseconds = month,
            CompletedMovies = completedMovies, WatchedEpisodes = watchedEpisodes, CompletedSeries = completedSeries,
            StartedMedia = started, CompletedViewings = viewings, CompletedMovieViewings = movieViewings,
            MeasuredMoviesCompleted = measuredMovies.Count, MeasuredEpisodesCompleted = measuredEpisodes.Count,
            Rewatches = rewatches, LongestMilliseconds = longest, RemainingMilliseconds = remaining,
            UnknownDurations = unknownDurations, IncompleteMetadata = invalidMetadata
                + playedByMedia.Keys.Count(id => !media.ContainsKey(id)),
            FirstMeasuredDay = firstDay, Days = days, Months = Buckets(7), Years = Buckets(4),
            Genres = Ranks(genres), Actors = actors.Rows.ToList(), Directors = Ranks(directors),
            Libraries = Ranks(libraryItems),
            Series = series.OrderByDescending(item => item.Percentage).Take(50).ToList(),
            MostRewatched = mediaViewings.OrderByDescending(pair => pair.Value).Select(pair =>
            {
                // When the media is unknown, its id serves as the title and the detail is empty.
                media.TryGetValue(pair.Key, out var item);
                return new StatisticsRow(item?.Title ?? pair.Key, 0, Count: pair.Value, Detail: item?.Library ?? "");
            }).ToList()
        };
        // The read transaction must end before BeginTransaction opens the write transaction on the
        // same connection.
        transaction.Commit();
        using (var save = connection.BeginTransaction())
        {
            QuabenorCatalogDatabase.WriteState(connection, save, "watch_stats_report:" + period.Key,
                JsonSerializer.Serialize(snapshot));
            // Only the unbounded period updates the longest-session mark, and only when no
            // parseable value is stored or the new value is larger. For example, a stored
            // 3,600,000 stays when longest is 2,700,000.
            if (period.From == null && period.Through == null)
            {
                using var previous = StatsCommand(connection, save,
                    "SELECT value FROM catalog_state WHERE key='watch_longest_reported_ms';");
                if (!long.TryParse(previous.ExecuteScalar()?.ToString(), out long reportedLongest) ||
                    longest > reportedLongest)
                {
                    QuabenorCatalogDatabase.WriteState(connection, save,
                        "watch_longest_reported_ms", longest.ToString(CultureInfo.InvariantCulture));
                    if (longest > 0) UiPerformanceTrace.Event("LONGEST_SESSION_UPDATED", "local_only=true");
                }
            }
            // Only the twelve report keys with the highest rowid survive; older period reports are
            // deleted.
            using var cleanup = StatsCommand(connection, save,
                """
                DELETE FROM catalog_state WHERE key LIKE 'watch_stats_report:%' AND key NOT IN
                (SELECT key FROM catalog_state WHERE key LIKE 'watch_stats_report:%' ORDER BY rowid DESC LIMIT 12);
                """);
            cleanup.ExecuteNonQuery();
            save.Commit();
        }
        // This event is raised only after the save transaction has committed.
        UiPerformanceTrace.Event("WATCH_STATS_UPDATED", "local_only=true");
        return snapshot;
    }

    /// <summary>Genres and directors are stored joined with ", ".</summary>
    private static string[] SplitValues(string? joined) =>
        string.IsNullOrWhiteSpace(joined) ? [] :
        joined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static void AddDimension(Dictionary<string, (double Value, HashSet<string> Ids)> dimension,
        string name, double milliseconds, string mediaId)
    {
        // Names are trimmed again, and empty ones are dropped without recording the media id.
        var key = name.Trim();
        if (key.Length == 0) return;
        // The tuple is a copy, so it is written back below. The HashSet is shared by reference, so
        // adding to it updates the stored entry.
        var (value, ids) = dimension.TryGetValue(key, out var current) ? current : (0d, new HashSet<string>());
        ids.Add(mediaId);
        dimension[key] = (value + milliseconds, ids);
    }

    /// <summary>
    /// Largest first; the count is the number of distinct media and the percentage the share of
    /// the dimension's whole time.
    /// </summary>
    private static List<StatisticsRow> Ranks(Dictionary<string, (double Value, HashSet<string> Ids)> dimension)
    {
        // Shares are taken of this sum: 30 and 10 minutes give 75% and 25%. Ties sort by name,
        // ignoring case. A zero sum gives 0% and an empty dimension gives an empty list.
        var whole = dimension.Values.Sum(entry => entry.Value);
        return dimension.OrderByDescending(pair => pair.Value.Value).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new StatisticsRow(pair.Key, pair.Value.Value, pair.Value.Ids.Count, "",
                whole > 0 ? pair.Value.Value * 100 / whole : 0))
            .ToList();
    }

}
