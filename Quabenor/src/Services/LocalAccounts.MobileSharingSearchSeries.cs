/*
 * Decides which media libraries a phone account may reach, and serves the phone's library search,
 * playback-queue filter and series view from the SQLite catalogue. Sharing is stored per account
 * as a JSON list of excluded library identities under a catalog_state key. The older
 * quabenor_mobile_library_grants table is read as a fallback and rewritten alongside that list on
 * save. Every internal method opens its own connection and transaction and goes through the
 * private ReadMobileGrants before reading library rows.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>
    /// Returns sharing in one of three shapes. A saved exclusion list comes back with the flag
    /// true. If neither the state key nor the legacy table exists, an empty set comes back with the
    /// flag true, so nothing is excluded. Otherwise the legacy list of granted library keys comes
    /// back with the flag false. The configured-library reference is read once, so every later
    /// check uses the same list.
    /// </summary>
    private static MobileLibrarySharing ReadMobileGrants(SqliteConnection connection, SqliteTransaction transaction, string accountId)
    {
        var configured = Volatile.Read(in _configuredMobileLibraries);
        var grants = new HashSet<string>(StringComparer.Ordinal);
        using (var state = Sql(connection, transaction,
            "SELECT value FROM catalog_state WHERE key=$key;",
            ("$key", MobileSharingStateKey(accountId))))
        {
            // A saved exclusion list wins over the legacy table, and a single blank entry rejects
            // the whole list rather than dropping it.
            if (state.ExecuteScalar() is string saved)
            {
                var excluded = JsonSerializer.Deserialize<string[]>(saved);
                if (excluded is null || excluded.Any(string.IsNullOrWhiteSpace))
                    throw new InvalidOperationException("Les préférences de partage mobile sont illisibles.");
                return new MobileLibrarySharing(configured, new(excluded, StringComparer.Ordinal), true);
            }
        }
        using var table = Sql(connection, transaction,
            "SELECT 1 FROM sqlite_schema WHERE type='table' AND name='quabenor_mobile_library_grants';");
        // With no legacy table there is nothing to migrate, so the account starts in exclusion
        // mode with nothing excluded.
        if (table.ExecuteScalar() is null) return new(configured, grants, true);
        using var saves = Sql(connection, transaction,
            "SELECT library_key FROM quabenor_mobile_library_grants WHERE account_id=$id;", ("$id", accountId));
        using var rows = saves.ExecuteReader();
        while (rows.Read()) grants.Add(rows.GetString(0));
        // The flag false marks these keys as an allow-list, which UpgradeMobileSharing and
        // GetExcludedIdentities turn into exclusions.
        return new(configured, grants, false);
    }

    // Turn the historic selected-library list into exclusions only when the
    // configured library list is known, so new libraries appear by default.
    private static void UpgradeMobileSharing(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string scope)
    {
        var sharing = ReadMobileGrants(connection, transaction, scope);
        // Nothing is written while the configured list is unknown or once exclusions are already
        // stored, so repeated calls change nothing.
        if (sharing.Configured is not { } configured || sharing.UsesExclusions) return;
        QuabenorCatalogDatabase.WriteState(
            connection,
            transaction,
            MobileSharingStateKey(scope),
            JsonSerializer.Serialize(sharing.GetExcludedIdentities(configured)));
    }

    /// <summary>
    /// Keeps only the candidate keys that the sharing allows; the transaction just gives a
    /// consistent read and is disposed without commit.
    /// </summary>
    internal static HashSet<string> ReadMobileGrants(string accountId, string[] visibleKeys)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(readOnly: true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var sharing = ReadMobileGrants(connection, transaction, accountId);
        return visibleKeys.Where(sharing.Contains).ToHashSet(StringComparer.Ordinal);
    }

    internal static void SaveMobileGrants(string accountId, string[] visibleKeys, string[] selectedKeys)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction();
        // Writes are refused while a backup restore runs or after one was applied in this process,
        // before activation, and for any account other than the phone scope.
        if (QuabenorBackupService.RestorationInProgress ||
            QuabenorBackupService.RestorationAppliedThisProcess ||
            !IsActivated(connection, transaction) ||
            FindPhoneScope(connection, transaction) != accountId)
            throw new InvalidOperationException(
                "Le catalogue n’est pas disponible. Réessayez après la restauration.");

        var sharing = ReadMobileGrants(connection, transaction, accountId);
        // The configured list is required because exclusions are stored as library identities, not
        // keys.
        if (sharing.Configured is not { } configured)
            throw new InvalidOperationException("La liste des médiathèques n’est pas disponible.");
        var selected = selectedKeys.ToHashSet(StringComparer.Ordinal);
        var excluded = sharing.GetExcludedIdentities(configured);
        // Only visible keys are changed; libraries not shown to the caller keep their previous
        // state. Example: configured A→[a1,a2], B→[b1], excluded {b1}, visible [A,B], selected [A]
        // gives excluded {b1}.
        foreach (var key in visibleKeys)
        {
            if (!configured.TryGetValue(key, out var identities)) continue;
            if (selected.Contains(key))
                excluded.ExceptWith(identities);
            else
                excluded.UnionWith(identities);
        }

        QuabenorCatalogDatabase.WriteState(
            connection,
            transaction,
            MobileSharingStateKey(accountId),
            JsonSerializer.Serialize(excluded));

        // The legacy table is created if absent and rewritten to list each configured library none
        // of whose identities is excluded, so both stores agree after commit.
        using (var schema = Sql(connection, transaction, MobileGrantsSchema))
            schema.ExecuteNonQuery();
        using (var delete = Sql(connection, transaction,
            "DELETE FROM quabenor_mobile_library_grants WHERE account_id=$id;", ("$id", accountId)))
            delete.ExecuteNonQuery();

        foreach (var key in configured.Where(library =>
                     !library.Value.Any(excluded.Contains)).Select(library => library.Key))
        {
            using var insert = Sql(connection, transaction,
                "INSERT INTO quabenor_mobile_library_grants(account_id,library_key) VALUES($id,$key);",
                ("$id", accountId),
                ("$key", key));
            insert.ExecuteNonQuery();
        }
        // State and table change in one commit; an exception before this line leaves both
        // untouched.
        transaction.Commit();
    }

    /// <summary>
    /// Only an owner device holding both Browse and ControlPlayback passes; any other bearer raises
    /// UnauthorizedAccessException.
    /// </summary>
    internal static MobileQueueAccess AuthorizeMobileQueue(
        string bearer,
        MainWindow.MobileQueueSnapshot snapshot)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(readOnly: true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer,
                         AccountPermission.Browse | AccountPermission.ControlPlayback)
                     ?? throw new UnauthorizedAccessException();
        if (!device.IsOwner) throw new UnauthorizedAccessException();
        var grants = ReadMobileGrants(connection, transaction, device.AccountId);
        var visible = snapshot.Libraries.Where(library => grants.Contains(library.Id))
            .Select(library => library.Id)
            .ToArray();
        // The set ignores case because the query matches paths with NOCASE and returns the stored
        // spelling, which may differ from the snapshot's.
        var visiblePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keeps each queued path that has a file row in one of the granted libraries shown in the
        // snapshot. Paths are de-duplicated without regard to case before they are sent.
        using (var command = Sql(connection, transaction,
                   """
                   SELECT DISTINCT f.file_path FROM json_each($paths) p
                   JOIN library_files f ON f.file_path=p.value COLLATE NOCASE
                   JOIN json_each($libraries) l ON l.value=f.library_key;
                   """,
                   ("$paths", JsonSerializer.Serialize(snapshot.Items.Select(item => item.Path)
                       .Distinct(StringComparer.OrdinalIgnoreCase))),
                   ("$libraries", JsonSerializer.Serialize(visible))))
        {
            // Two seconds bounds the query.
            command.CommandTimeout = 2;
            using var paths = command.ExecuteReader();
            while (paths.Read()) visiblePaths.Add(paths.GetString(0));
        }
        var current = snapshot.Items.FirstOrDefault(item => item.Id == snapshot.CurrentId);
        // The flag is true when no item carries the current id or when that item's file is
        // visible.
        return new(visiblePaths, current is null || visiblePaths.Contains(current.Path));
    }

    /// <summary>
    /// Ranks titles across the granted libraries and returns one 24-hit page with the total, the
    /// page offset and the next offset.
    /// </summary>
    internal static MobileSearchPage SearchMobileLibraries(
        string bearer, MobileSearchLibrary[] configured,
        MobileLibrarySearchQuery query, CancellationToken cancellation)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(readOnly: true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
                     ?? throw new UnauthorizedAccessException();
        var grants = ReadMobileGrants(connection, transaction, device.AccountId);
        // ToDictionary throws on two configured libraries with the same id.
        var libraries = configured.Where(library => grants.Contains(library.Id))
            .ToDictionary(library => library.Id, StringComparer.Ordinal);
        if (libraries.Count is 0) return new([], 0, 0, null);
        var search = query.Search.Trim();
        var comparer = CultureInfo.CurrentCulture.CompareInfo;
        // 0 the whole title, 1 its start, 2 anywhere in it, 3 no match; case and accents are ignored.
        int Rank(string? title)
        {
            const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
            // An empty search ranks every title 3, so it always returns an empty page with a total
            // of 0.
            if (string.IsNullOrWhiteSpace(title) || search.Length == 0) return 3;
            if (comparer.Compare(title.Trim(), search, options) == 0) return 0;
            if (comparer.IsPrefix(title.Trim(), search, options)) return 1;
            // The substring test uses the untrimmed title; trimming only matters for the
            // whole-title and prefix checks.
            return comparer.IndexOf(title, search, options) >= 0 ? 2 : 3;
        }
        // Matches are keyed by file path ignoring case, so a file reached through two granted
        // libraries or several media rows yields one hit. Watch tallies are keyed by library and
        // path.
        var matches = new Dictionary<string, MobileSearchMatch>(StringComparer.OrdinalIgnoreCase);
        var watch = new Dictionary<string, MobileWatchTally>(
            StringComparer.OrdinalIgnoreCase);
        // Rows come in the order of the keys array, then file ordinal, then media id, and a
        // non-empty summary payload is used instead of the full payload.
        using (var entries = Sql(connection, transaction,
                   "SELECT e.media_id, f.file_path,\n" +
                   "       CASE WHEN m.summary_payload <> '' THEN m.summary_payload ELSE m.payload END,\n" +
                   "       w.work_id, w.canonical_media_id, f.library_key, " + MobileWatchedColumn + "\n" +
                   "FROM json_each($keys) k\n" +
                   "JOIN library_files f ON f.library_key=k.value\n" +
                   "JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE\n" +
                   "LEFT JOIN media_metadata m ON m.file_path=f.file_path COLLATE NOCASE\n" +
                   "LEFT JOIN movie_versions v ON v.version_id=e.media_id\n" +
                   "LEFT JOIN movie_works w ON w.work_id=v.work_id\n" +
                   "ORDER BY k.key, f.ordinal, e.media_id;",
                   ("$keys", JsonSerializer.Serialize(libraries.Keys)),
                   ("$owner", device.IsOwner),
                   ("$account", device.AccountId)))
        {
            entries.CommandTimeout = 5;
            // Cancellation aborts the running command, and the per-row check stops reading rows
            // already fetched.
            using var registration = cancellation.Register(
                () => entries.Cancel());
            using var reader = entries.ExecuteReader();
            while (reader.Read())
            {
                cancellation.ThrowIfCancellationRequested();
                var library = libraries[reader.GetString(5)];
                if (!TryReadCatalogueEntry(reader, library.Data, out var path, out var entry))
                    continue;
                var work = $"{library.Id}:{path}";
                // Every readable row is tallied before ranking, starting from the default tally,
                // so non-matching rows still count toward the badge.
                watch[work] = watch.GetValueOrDefault(work).Add(entry, reader.GetBoolean(6));
                var rank = Math.Min(Rank(entry.Title),
                    Math.Min(Rank(entry.Metadata?.OriginalTitle), Rank(entry.Metadata?.DisplayTitle)));
                if (rank is 3) continue;
                // A path's hit is replaced by a better rank, or on a tie when Prefer favours the
                // new entry.
                if (!matches.TryGetValue(path, out var current) ||
                    rank < current.Rank ||
                    (rank == current.Rank && Prefer(entry, current.Entry)))
                    matches[path] = new(entry, library, work, rank);
            }
        }
        transaction.Commit();
        cancellation.ThrowIfCancellationRequested();
        // The offset snaps down to a multiple of 24 and is capped at the last page. With 50
        // matches, an offset of 30 gives 24 and an offset of 70 gives 48.
        var offset = matches.Count is 0
            ? 0
            : Math.Min(query.Offset / 24 * 24,
                (matches.Count - 1) / 24 * 24);
        // Hits sort by rank, natural title, year, entry id and library id, so equal titles keep a
        // repeatable order between pages.
        var hits = matches.Values
            .OrderBy(hit => hit.Rank)
            .ThenBy(hit => hit.Entry.Title, NaturalTextComparer.Instance)
            .ThenBy(hit => Year(hit.Entry))
            .ThenBy(hit => hit.Entry.Id, StringComparer.Ordinal)
            .ThenBy(hit => hit.Library.Id, StringComparer.Ordinal)
            .Skip(offset)
            .Take(24)
            // The badge covers every row tallied for the work in that library, as on the catalogue.
            .Select(hit => new MobileSearchHit(
                hit.Entry.Id, Limit(hit.Entry.Title, 180), Limit(hit.Entry.Metadata?.ReleaseYear, 16),
                hit.Library.Id, Limit(hit.Library.Data.Name, 120), hit.Library.Cover, watch[hit.Group].Badge))
            .ToArray();
        cancellation.ThrowIfCancellationRequested();
        // The next offset is null on the last page.
        return new(hits, matches.Count, offset,
            offset + 24 < matches.Count
                ? offset + 24
                : null);
    }

    /// <summary>
    /// Returns null when the library is not granted, the media id is not in it or the entry is not
    /// a series. Otherwise it returns the season list, the overall badge, the next-episode label
    /// and one 30-episode page.
    /// </summary>
    internal static MobileSeries? ReadMobileSeries(
        string bearer,
        string libraryId,
        MediaLibraryData library,
        string mediaId,
        int? seasonId,
        int offset,
        CancellationToken cancellation,
        string? focus = null)
    {
        // An episode counts as regular only if both its own season and the season derived from its
        // path and metadata are regular.
        bool Regular(MainWindow.LocalSeriesEntry item) =>
            SeriesPlaybackPolicy.IsRegular(item.SeasonNumber, item.CustomSeason) &&
            SeriesPlaybackPolicy.IsRegular(
                SeriesPlaybackPolicy.Season(item.Path, item.Metadata.SeasonNumber ?? item.SeasonNumber),
                false);

        using var connection = QuabenorCatalogDatabase.OpenConnection(readOnly: true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
                     ?? throw new UnauthorizedAccessException();
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId))
            return null;
        string? anchor;
        using (var resolve = Sql(connection, transaction,
                   """
                   SELECT e.file_path FROM library_files f
                   JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
                   WHERE f.library_key=$key AND e.media_id=$id;
                   """,
                   ("$key", libraryId), ("$id", mediaId)))
            anchor = resolve.ExecuteScalar() as string;
        if (anchor is null) return null;
        var entry = TmdbMetadataStore.LoadOneCatalog(connection, transaction, anchor);
        var described = MainWindow.DescribeMobileCatalogueEntry(anchor, entry, library);
        if (described.ItemType != "series") return null;
        // Without a comparison key the series is identified by the requested media id alone.
        var work = described.MovieSeriesComparisonKey ?? "file:" + mediaId;
        var (states, metadata) = ReadMobileSeriesRows(
            connection, transaction, libraryId, library, work, device.IsOwner,
            device.AccountId, cancellation);
        transaction.Commit();
        var files = MainWindow.ProjectLocalSeriesEntries(states.Keys, metadata, library, described.MovieSeriesComparisonKey, false);
        cancellation.ThrowIfCancellationRequested();
        var regular = files.Where(Regular).ToArray();
        // The current episode is the regular one that SelectStartIndex picks from the
        // unwatched-episode predicate; a negative index means none.
        var first = SeriesPlaybackPolicy.SelectStartIndex(regular, item => !states[item.Path].Watched, true);
        MainWindow.LocalSeriesEntry? current = first >= 0 ? regular[first] : null;
        // Grouping by MobileSeriesSeason puts season 0 last, while the other seasons keep their
        // order from the projected files.
        var groups = files
            .GroupBy(MobileSeriesSeason).OrderBy(set => set.Key == 0).ToArray();
        var seasons = groups.Select(set => new MobileSeason(set.Key, set.Key is 0
            ? "Épisodes hors saison"
            : $"Saison {set.Key}", Badge(set.ToArray()))).ToArray();
        var focused = focus is null
            ? null
            : files
                .FirstOrDefault(file =>
                    string.Equals(file.Path, focus, StringComparison.OrdinalIgnoreCase));
        // The season is chosen from the focused file first, then the requested season, then the
        // current episode's season, then the first season.
        var selectedId = focused is not null ? MobileSeriesSeason(focused) : seasonId ?? (current is not null ? MobileSeriesSeason(current) : seasons.FirstOrDefault()?.Id);
        var versions = groups.FirstOrDefault(set => set.Key == selectedId)?.ToArray();
        // A requested season with no episodes gives null. With no season at all, the result still
        // returns with no page.
        if (seasonId is not null && versions is null) return null;
        MobileEpisodePage? page = null;
        if (versions is not null && selectedId is not null)
        {
            // A focused episode opens the page that holds it.
            var start = focused is not null
                ? Array.IndexOf(versions, focused) / 30
                    * 30
                : Math.Min(offset, versions.Length);
            // A focused episode at index 47 starts the page at 30. A plain offset is capped at the
            // episode count but not rounded.
            page = new(selectedId.Value,
                versions.Skip(start).Take(30).Select(version =>
                {
                    var progress = states[version.Path];
                    var shown = version.DisplayMetadata;
                    return new MobileEpisode(
                        progress.Id,
                        version.EpisodeNumber,
                        string.IsNullOrWhiteSpace(shown.DisplayTitle) ? $"Épisode {version.EpisodeNumber}" : shown.DisplayTitle,
                        shown.RuntimeMinutes is > 0 ? shown.RuntimeMinutes : null,
                        progress.Position,
                        progress.Duration,
                        !string.IsNullOrEmpty(shown.EpisodeStillLocalPath),
                        new MobileWatchBadge(progress.Watched));
                }).ToArray(),
                start + 30 < versions.Length
                    ? start + 30
                    : null,
                start);
        }
        // The label uses the entry's own season number, e.g. season 1 episode 2 gives "S01 E02".
        var next = current is null ? null : $"S{current.SeasonNumber:00} E{current.EpisodeNumber:00}";
        return new(
            seasons,
            Badge(files),
            next,
            page);

        // An empty set counts as watched.
        bool Watched(MainWindow.LocalSeriesEntry[] entries) =>
            entries.All(file => states[file.Path].Watched);

        MobileWatchBadge Badge(MainWindow.LocalSeriesEntry[] entries) =>
            new(Watched(entries), entries.Count(file => states[file.Path].Watched), entries.Length);
    }

    /// <summary>
    /// The season is 0 when metadata says season 0, or when a non-custom entry's path-derived
    /// season is 0; otherwise it is the entry's season number.
    /// </summary>
    private static int MobileSeriesSeason(MainWindow.LocalSeriesEntry item) =>
        item.Metadata.SeasonNumber is 0
            ? 0
            : !item.CustomSeason &&
              SeriesPlaybackPolicy.Season(item.Path, item.Metadata.SeasonNumber ?? item.SeasonNumber) is 0
                ? 0
                : item.SeasonNumber;
}
