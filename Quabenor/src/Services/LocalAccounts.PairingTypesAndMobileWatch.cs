/*
 * Reads and writes the watch progress that a paired mobile device sees, and defines the small
 * types used for pairing and device sessions. ReadMobileWatchSelection authenticates a bearer,
 * checks that its account is granted the library, and resolves one media id into a selection of
 * items with their stored progress. The selection records the session, account and owner flag it
 * was read under. AuthorizeMobileWatch later re-checks that same bearer against those values and
 * confirms every item still belongs to the library. WriteMobileGuestWatch calls it inside a write
 * transaction before it compares and replaces a guest's progress rows.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>
    /// Pairing codes go stale five minutes after a PendingPairing is created, as checked by its
    /// Expired property.
    /// </summary>
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DeviceSessionLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// A single shared lock object for pairing work; it is static readonly, so every caller that
    /// locks on it locks the same instance.
    /// </summary>
    private static readonly object PairingGate = new();
    /// <summary>
    /// These progress column expressions are built once, when the type is initialized, by
    /// MobileProgressColumn from a pair of names. They are then spliced as raw SQL text into the
    /// progress queries in this file.
    /// </summary>
    private static readonly string MobileWatchedColumn =
        MobileProgressColumn("is_watched", "watched");
    private static readonly string MobilePositionColumn =
        MobileProgressColumn("position_ms", "position_ms");
    private static readonly string MobileDurationColumn =
        MobileProgressColumn("duration_ms", "duration_ms");

    /// <summary>
    /// Immutable result of starting a pairing: the code, its UTC expiry, the QR authorization text
    /// and one manual code per address.
    /// </summary>
    internal sealed class PairingInvitation(
        string code,
        DateTime expiresUtc,
        string qrAuthorization,
        IReadOnlyList<(string Address, string Code)> manualCodes)
    {
        internal string Code { get; } = code;
        internal DateTime ExpiresUtc { get; } = expiresUtc;
        internal string QrAuthorization { get; } = qrAuthorization;
        internal IReadOnlyList<(string Address, string Code)> ManualCodes { get; } = manualCodes;

        /// <summary>
        /// Returns only the type name, so interpolating or logging an invitation does not print its
        /// codes.
        /// </summary>
        public override string ToString() => "PairingInvitation";
    }

    internal sealed class IssuedDeviceSession(string bearer, DateTime expiresUtc)
    {
        internal string Bearer { get; } = bearer;
        internal DateTime ExpiresUtc { get; } = expiresUtc;

        /// <summary>
        /// Returns only the type name, so the bearer string does not appear when the session object
        /// is formatted or logged.
        /// </summary>
        public override string ToString() => "IssuedDeviceSession";
    }
    private sealed class PendingPairing(
        string scope, string key, byte[] digest, byte[] manualDigest, byte[] proofKey, byte[] remoteDigest)
    {
        /// <summary>
        /// Taken from Stopwatch at construction, so the age follows elapsed monotonic time rather
        /// than the wall clock.
        /// </summary>
        private readonly long started = Stopwatch.GetTimestamp();
        internal string Scope { get; } = scope;
        internal string Key { get; } = key;
        internal byte[] Digest { get; } = digest;
        internal byte[] ManualDigest { get; } = manualDigest;
        internal byte[] ProofKey { get; } = proofKey;
        internal byte[] RemoteDigest { get; } = remoteDigest;
        /// <summary>
        /// Becomes true once five minutes or more have elapsed; an age of exactly PairingLifetime
        /// already counts as expired.
        /// </summary>
        internal bool Expired => Stopwatch.GetElapsedTime(started) >= PairingLifetime;
    }

    /// <summary>
    /// What AuthenticateDevice yields for a bearer. AuthorizeMobileWatch compares each of these
    /// values with a stored selection before it allows access.
    /// </summary>
    private sealed record AuthenticatedDevice(
        string SessionId,
        string AccountId,
        bool IsOwner,
        AccountPermission Permissions);

    internal sealed record ConnectedAccount(string DisplayName, bool IsOwner, bool CanEditProgress);

    /// <summary>
    /// Returns progress and metadata, keyed by file path, for every episode row in the library
    /// whose series group equals group. Only rows that TryReadCatalogueEntry accepts and marks as
    /// an episode are kept.
    /// </summary>
    private static (Dictionary<string, MobileEpisodeState>, Dictionary<string, TmdbMediaMetadata>) ReadMobileSeriesRows(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string libraryId,
        MediaLibraryData library,
        string group,
        bool owner,
        string account,
        CancellationToken cancellation)
    {
        // Both maps ignore case, which matches the COLLATE NOCASE path joins. If two rows share a
        // path, the later row overwrites the earlier one.
        var states = new Dictionary<string, MobileEpisodeState>(StringComparer.OrdinalIgnoreCase);
        var metadata = new Dictionary<string, TmdbMediaMetadata>(StringComparer.OrdinalIgnoreCase);
        // Column order is fixed: 0 media id, 1 path, 2 summary payload or the full payload when
        // the summary is empty, 3 and 4 NULL, 5 watched, 6 position, 7 duration, 8 version.
        // TryReadCatalogueEntry and the reads below depend on these positions.
        using var databaseCommand = Sql(
            connection,
            transaction,
            $"""
            SELECT e.media_id, f.file_path,
                   CASE WHEN m.summary_payload <> '' THEN m.summary_payload ELSE m.payload END,
                   NULL, NULL, {MobileWatchedColumn}, {MobilePositionColumn}, {MobileDurationColumn},
                   {MobileProgressColumn("updated_ticks", "updated_utc")}
            FROM library_files f
            JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
            LEFT JOIN media_metadata m ON m.file_path=f.file_path COLLATE NOCASE
            WHERE f.library_key=$key ORDER BY f.ordinal;
            """,
            ("$key", libraryId),
            ("$owner", owner),
            ("$account", account));
        // Timeout is in seconds. Cancelling the token also calls Cancel on the running command
        // through the registration below.
        databaseCommand.CommandTimeout = 5;
        using var cancellationRegistration = cancellation.Register(databaseCommand.Cancel);
        using var databaseReader = databaseCommand.ExecuteReader();
        while (databaseReader.Read())
        {
            // Also checked on each row, so a cancelled token stops the loop between reads even
            // when the command itself finishes.
            cancellation.ThrowIfCancellationRequested();
            if (TryReadCatalogueEntry(databaseReader, library, out var rowGroup, out var entry)
                && entry.CountsAsEpisode
                && string.Equals(rowGroup, group, StringComparison.OrdinalIgnoreCase))
            {
                // A stored version of 0 later means that no progress row exists, and callers set
                // HasProgress from that.
                states[entry.Path] = new MobileEpisodeState(
                    entry.Id,
                    databaseReader.GetBoolean(5),
                    databaseReader.GetInt64(6),
                    databaseReader.GetInt64(7),
                    databaseReader.GetInt64(8));
                if (entry.Metadata is not null)
                {
                    metadata[entry.Path] = entry.Metadata;
                }
            }
        }
        return (states, metadata);
    }

    /// <summary>
    /// Returns null when the request is contradictory, the library is not granted, the id is not in
    /// the library, a season is requested for a non-series, or the result is empty or too large. An
    /// unknown bearer throws instead.
    /// </summary>
    internal static MobileWatchSelection? ReadMobileWatchSelection(
        string bearer,
        string libraryId,
        MediaLibraryData library,
        string mediaId,
        int? season,
        CancellationToken cancellation,
        bool allSeasons = false)
    {
        // Asking for all seasons and one season at the same time is rejected.
        if (allSeasons && season is not null) return null;
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        // One deferred transaction covers every read, so the mapping, metadata and progress all
        // come from the same database state.
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
            ?? throw new UnauthorizedAccessException();
        // Permission check comes before any media inspection.
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId))
        {
            return null;
        }
        using var mapping = Sql(
            connection,
            transaction,
            """
            SELECT f.file_path FROM library_files f JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
            WHERE f.library_key=$key AND e.media_id=$id;
            """,
            ("$key", libraryId),
            ("$id", mediaId));
        // The media id must map to a file inside this library. An id that exists only in another
        // library returns null.
        if (mapping.ExecuteScalar() is not string path) return null;
        var metadata = TmdbMetadataStore.LoadOneCatalog(connection, transaction, path);
        var description = MainWindow.DescribeMobileCatalogueEntry(path, metadata, library);
        var items = new List<MobileWatchItem>();
        if (season is not null || allSeasons)
        {
            // Season and all-seasons requests only make sense for a series.
            if (description.ItemType != "series") return null;
            // Without a series comparison key, the group falls back to this one item's own file
            // key, so only rows in that group match.
            var group = description.MovieSeriesComparisonKey ?? ("file:" + mediaId);
            var (states, metadataByPath) = ReadMobileSeriesRows(
                connection, transaction, libraryId, library, group,
                device.IsOwner, device.AccountId, cancellation);
            foreach (var item in MainWindow.ProjectLocalSeriesEntries(states.Keys, metadataByPath, library, description.MovieSeriesComparisonKey, false)
                .Where(item => allSeasons || MobileSeriesSeason(item) == season))
            {
                // Projected items are built from the keys of states, so each path has an entry.
                var state = states[item.Path];
                // Runtime is converted from minutes to milliseconds, and negative values become 0.
                // For example, 42 minutes gives 2,520,000 ms.
                items.Add(new MobileWatchItem(state.Id, item.Path,
                    Math.Max(0, item.Metadata.RuntimeMinutes ?? 0) * 60_000L,
                    HasProgress: state.Version > 0, state.Position, state.Duration,
                    state.Watched, state.Version) { Kind = "episode" });
            }
        }
        else
        {
            // Versions of one work are watched as a unit, like their episodes.
            using var databaseCommand = Sql(
                connection,
                transaction,
                $"""
                SELECT e.media_id,f.file_path,CASE WHEN m.summary_payload<>'' THEN m.summary_payload ELSE m.payload END,
                       NULL,NULL,{MobileWatchedColumn},{MobilePositionColumn},{MobileDurationColumn},
                       {MobileProgressColumn("updated_ticks", "updated_utc")}
                FROM library_files f JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
                LEFT JOIN media_metadata m ON m.file_path=f.file_path COLLATE NOCASE
                WHERE f.library_key=$key AND (e.media_id=$id OR ($movie AND EXISTS (
                    SELECT 1 FROM movie_versions a JOIN movie_versions b ON a.work_id=b.work_id
                    WHERE a.version_id=$id AND b.version_id=e.media_id))) ORDER BY e.media_id;
                """,
                ("$key", libraryId),
                ("$id", mediaId),
                ("$movie", description.ItemType == "movie"),
                ("$owner", device.IsOwner),
                ("$account", device.AccountId));
            // For a movie, the EXISTS clause adds every version that shares a work id with the
            // requested one. For other types only the id itself matches.
            databaseCommand.CommandTimeout = 5;
            using var cancellationRegistration = cancellation.Register(databaseCommand.Cancel);
            using var databaseReader = databaseCommand.ExecuteReader();
            while (databaseReader.Read())
            {
                cancellation.ThrowIfCancellationRequested();
                // The return value is ignored. If no entry is read, the runtime below becomes 0.
                TryReadCatalogueEntry(databaseReader, library, out _, out var entry);
                items.Add(new MobileWatchItem(databaseReader.GetString(0), databaseReader.GetString(1),
                    Math.Max(0, entry?.Metadata?.RuntimeMinutes ?? 0) * 60_000L,
                    HasProgress: databaseReader.GetInt64(8) > 0,
                    databaseReader.GetInt64(6), databaseReader.GetInt64(7),
                    databaseReader.GetBoolean(5), databaseReader.GetInt64(8)) { Kind = description.ItemType });
            }
        }
        // Zero items or more than 5000 items yield null rather than a selection.
        if (items.Count is 0 or > 5000) return null;
        // Items are deduplicated by id, keeping the first, and sorted by ordinal id.
        // AuthorizeMobileWatch relies on the ids being unique when it compares its count with the
        // array length.
        return new MobileWatchSelection(
            device.SessionId, device.AccountId, device.IsOwner,
            device.Permissions.HasFlag(AccountPermission.EditOwnProgress),
            libraryId, mediaId, season, allSeasons, items
                .DistinctBy(item => item.Id).OrderBy(item => item.Id, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Opens its own connection and deferred transaction for a standalone check. Callers that go on
    /// to write use the overload that takes a transaction.
    /// </summary>
    internal static bool AuthorizeMobileWatch(
        string bearer,
        MobileWatchSelection selection,
        bool write)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        return AuthorizeMobileWatch(connection, transaction, bearer, selection, write);
    }

    private static bool AuthorizeMobileWatch(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string bearer,
        MobileWatchSelection selection,
        bool write)
    {
        // Reading needs only Browse; writing also needs EditOwnProgress. The literal 0 converts to
        // the empty flag set.
        AccountPermission required = AccountPermission.Browse | (write ? AccountPermission.EditOwnProgress : 0);
        var device = AuthenticateDevice(connection, transaction, bearer, required);
        // The bearer must still resolve to the same session, account and owner flag that produced
        // the selection, and the library must still be granted.
        if (device is null || device.SessionId != selection.SessionId
            || device.AccountId != selection.AccountId || device.IsOwner != selection.Owner
            || !ReadMobileGrants(connection, transaction, device.AccountId).Contains(selection.LibraryId)) return false;
        // Counts the distinct media ids whose id-and-path pair still exists in this library. For
        // example, if three items are selected and one file has left the library, the count is 2
        // and the check fails.
        using var databaseCommand = Sql(
            connection,
            transaction,
            """
            SELECT COUNT(DISTINCT e.media_id) FROM json_each($targets) t
            JOIN media_entities e ON e.media_id=json_extract(t.value,'$.Id') AND e.file_path=json_extract(t.value,'$.Path') COLLATE NOCASE
            JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE WHERE f.library_key=$library;
            """,
            ("$targets", JsonSerializer.Serialize(selection.Items.Select(item => new { item.Id, item.Path }))),
            ("$library", selection.LibraryId));
        return Convert.ToInt64(databaseCommand.ExecuteScalar()) == selection.Items.Length;
    }

    /// <summary>Applies a guest's progress changes in one transaction, committing only when
    /// every expected row still matches. The first mismatch aborts and returns null. Owner
    /// state uses the Windows repository path; this is the guest half.</summary>
    internal static MobileWatchItem[]? WriteMobileGuestWatch(
        string bearer,
        MobileWatchSelection selection,
        MobileWatchItem[] expected,
        MobileWatchItem[] desired)
    {
        // Guests only; an owner selection throws before any database work is done.
        if (selection.Owner) throw new InvalidOperationException(
            "Owner state must use the Windows repository.");
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        // A non-deferred transaction takes SQLite's write lock at the start, so no other writer
        // can change rows between the checks and the writes below.
        using var transaction = connection.BeginTransaction(deferred: false);
        if (!AuthorizeMobileWatch(connection, transaction, bearer, selection, write: true))
        {
            throw new UnauthorizedAccessException();
        }
        var committed = new List<MobileWatchItem>();
        // Expected and desired are paired by index, so desired needs an entry at each index of
        // expected.
        for (int index = 0; index < expected.Length; index++)
        {
            var before = expected[index];
            var after = desired[index];
            using (var command = Sql(
                connection, transaction,
                """
                SELECT position_ms,duration_ms,watched,updated_utc FROM quabenor_account_media_progress
                WHERE account_id=$account AND media_id=$id;
                """,
                ("$account", selection.AccountId), ("$id", before.Id)))
            using (var reader = command.ExecuteReader())
            {
                bool present = reader.Read();
                // The stored row must match the caller's expectation exactly: present when
                // HasProgress is set, with equal position, duration, watched flag and version. Any
                // difference returns null. The transaction is then disposed without a commit,
                // which also discards writes made earlier in the loop.
                if (present != before.HasProgress
                    || (present && (reader.GetInt64(0) != before.Position
                        || reader.GetInt64(1) != before.Duration
                        || reader.GetBoolean(2) != before.Watched
                        || reader.GetInt64(3) != before.Version)))
                {
                    return null;
                }
            }
            // Record equality means no change is requested, so the item is kept with its current
            // version and nothing is written.
            if (after == before)
            {
                committed.Add(before);
                continue;
            }
            // Version: the current clock, at least one past the stored version.
            long version = Math.Max(DateTime.UtcNow.Ticks, before.Version + 1);
            // Desired progress is upserted with the new version. Clearing progress deletes the row
            // instead.
            using var write = after.HasProgress
                ? Sql(
                    connection, transaction,
                    """
                    INSERT INTO quabenor_account_media_progress(account_id,media_id,position_ms,duration_ms,watched,updated_utc)
                    VALUES($account,$id,$position,$duration,$watched,$version)
                    ON CONFLICT(account_id,media_id) DO UPDATE SET position_ms=excluded.position_ms,
                        duration_ms=excluded.duration_ms,watched=excluded.watched,updated_utc=excluded.updated_utc;
                    """,
                    ("$account", selection.AccountId), ("$id", after.Id),
                    ("$position", after.Position), ("$duration", after.Duration),
                    ("$watched", after.Watched), ("$version", version))
                : Sql(
                    connection, transaction,
                    "DELETE FROM quabenor_account_media_progress WHERE account_id=$account AND media_id=$id;",
                    ("$account", selection.AccountId), ("$id", after.Id));
            write.ExecuteNonQuery();
            // A deleted row reports version 0, which matches readers that set HasProgress from
            // version > 0.
            committed.Add(after with { Version = after.HasProgress ? version : 0 });
        }
        // Commit happens only after every pair has passed its check, so the whole batch is applied
        // or none of it is.
        transaction.Commit();
        UiPerformanceTrace.Event("MOBILE_WATCH_COMMIT",
            $"owner=false count={committed.Count}");
        return committed.ToArray();
    }
}
