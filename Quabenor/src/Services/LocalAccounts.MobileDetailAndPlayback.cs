/*
 * Serves the mobile client's read and playback-authorization requests from the local catalog
 * database. Most methods open their own connection and deferred transaction, authenticate the
 * bearer through AuthenticateDevice with the permissions they need, and check the library against
 * the account's ReadMobileGrants before querying library_files and media_entities. A failed
 * authentication yields null in ReadConnectedAccount but throws UnauthorizedAccessException in the
 * other authenticating methods. An ungranted library yields null, false or an empty result
 * instead. Launch and neighbour lookups require an owner device; AuthorizeMobilePlayback also
 * admits devices with TakeOverPlayback, but resolves neighbours only for owners.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    internal static ConnectedAccount? ReadConnectedAccount(string bearer)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        // Authentication failure is reported as null here instead of an exception, so callers can
        // treat an unknown bearer as simply not connected.
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse);
        return device == null ? null : new ConnectedAccount("Quabenor Windows", true,
            device.Permissions.HasFlag(AccountPermission.EditOwnProgress));
    }

    internal static void SignOutDevice(string bearer)
    {
        // A bearer that IsHexSecret rejects for length 64 is ignored without touching the
        // database, so sign-out never fails on malformed input.
        if (!IsHexSecret(bearer, 64)) return;
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        if (!IsActivated(connection, null)) return;
        // Only a live session whose stored lifetime equals DeviceSessionLifetime is revoked. A
        // session created with any other lifetime, or one already revoked, is left alone, and no
        // match is silently a no-op.
        using var revoke = Sql(connection, null, """
            UPDATE quabenor_device_sessions SET revoked_utc=$now
            WHERE token_hash=$hash AND revoked_utc IS NULL AND expires_utc-created_utc=$lifetime;
            """,
            ("$now", DateTime.UtcNow.Ticks), ("$hash", SecretDigest(bearer)),
            ("$lifetime", DeviceSessionLifetime.Ticks));
        revoke.ExecuteNonQuery();
    }

    internal static MobileDetailAccess? ReadMobileDetail(string bearer, string libraryId,
        string mediaId, bool exactFile = false)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
                     ?? throw new UnauthorizedAccessException();
        // An ungranted library returns null just like an unknown media id, so the caller cannot
        // tell the two apart.
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId))
            return null;
        // The path join ignores case, so a media entity still matches a library file whose stored
        // path differs only in letter case.
        using var pathCommand = Sql(connection, transaction, """
            SELECT f.file_path FROM library_files f
            JOIN media_entities e ON e.file_path=f.file_path COLLATE NOCASE
            WHERE f.library_key=$key AND e.media_id=$id LIMIT 1;
            """, ("$key", libraryId), ("$id", mediaId));
        if (pathCommand.ExecuteScalar() is not string path) return null;
        // Controlling playback needs both owner status and the ControlPlayback flag; the
        // permission alone is not enough.
        var canControl = device.IsOwner && device.Permissions.HasFlag(AccountPermission.ControlPlayback);
        var canEditOwnProgress = device.Permissions.HasFlag(AccountPermission.EditOwnProgress);
        if (exactFile)
            return new MobileDetailAccess(path, TmdbMetadataStore.LoadOneCatalog(connection, transaction, path),
                canControl, canEditOwnProgress);
        // When not in exactFile mode, mediaId is also tried as a movie version_id. The catalog
        // then comes from the work's canonical media file, if that file is in the same library.
        // The fallback is only used for metadata, while the returned path stays the one found for
        // mediaId.
        using var fallback = Sql(connection, transaction, """
            SELECT f.file_path FROM movie_versions v
            JOIN movie_works w ON w.work_id=v.work_id
            JOIN media_entities e ON e.media_id=w.canonical_media_id
            JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE
            WHERE v.version_id=$id AND f.library_key=$key LIMIT 1;
            """, ("$key", libraryId), ("$id", mediaId));
        // If the version lookup finds no row, or LoadOneCatalog returns null for it, the catalog
        // of the directly matched path is loaded instead.
        return new MobileDetailAccess(path,
            (fallback.ExecuteScalar() is string best ? TmdbMetadataStore.LoadOneCatalog(connection, transaction, best) : null)
                ?? TmdbMetadataStore.LoadOneCatalog(connection, transaction, path),
            canControl, canEditOwnProgress);
    }

    internal static MobileLibrary[] ReadMobileLibraries(string bearer, MobileLibrary[] configured)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
                     ?? throw new UnauthorizedAccessException();
        var grants = ReadMobileGrants(connection, transaction, device.AccountId);
        // Filtering the configured list keeps its order and drops granted ids that are not
        // configured.
        return configured.Where(library => grants.Contains(library.Id)).ToArray();
    }
    internal static MobileMediaPage? ReadMobileMedia(string bearer, string libraryId, int offset, bool isConfigured)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer, AccountPermission.Browse)
                     ?? throw new UnauthorizedAccessException();
        // An unconfigured library returns null even if the account holds a grant for it.
        if (!isConfigured || !ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId))
            return null;
        // One row more than the page size is requested so a further page can be detected without a
        // count query. The media id is left-joined and may be null for files without an entity.
        using var command = Sql(connection, transaction, """
            SELECT e.media_id, COALESCE(NULLIF(m.display_title,''),''), COALESCE(m.release_year,''), f.file_path
            FROM library_files f
            LEFT JOIN media_entities e ON e.file_path=f.file_path
            LEFT JOIN media_metadata m ON m.file_path=f.file_path
            WHERE f.library_key=$key
            ORDER BY f.ordinal, f.file_path COLLATE NOCASE
            LIMIT $limit OFFSET $offset;
            """, ("$key", libraryId), ("$limit", 26), ("$offset", offset));
        using var reader = command.ExecuteReader();
        var items = new List<MobileMedia>(25);
        while (reader.Read())
        {
            // A 26th row means more data exists. For example, offset 50 returning 26 rows gives
            // items 50 to 74 and a next offset of 75. Exactly 25 rows ends the loop and reports no
            // next page.
            if (items.Count == 25) return new MobileMediaPage(items, offset + 25);
            var title = reader.GetString(1);
            // A blank display title falls back to the file name without its extension. Either
            // title is then cut to at most 260 characters.
            if (string.IsNullOrWhiteSpace(title)) title = Path.GetFileNameWithoutExtension(reader.GetString(3));
            items.Add(new MobileMedia(reader.IsDBNull(0) ? null : reader.GetString(0),
                title[..Math.Min(title.Length, 260)], reader.GetString(2)));
        }
        return new MobileMediaPage(items, null);
    }

    internal static MobilePlaybackGrant AuthorizeMobilePlayback(string bearer, string path,
        string? previous, string? next, MobileLibrary[] configured, bool includeLocation = false,
        string? originLibraryId = null, string[]? previousTargets = null, string[]? nextTargets = null)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer,
            AccountPermission.Browse | AccountPermission.ControlPlayback);
        // A non-owner is admitted only with TakeOverPlayback, on top of the Browse and
        // ControlPlayback required by AuthenticateDevice.
        if (device is null || (!device.IsOwner && !device.Permissions.HasFlag(AccountPermission.TakeOverPlayback)))
            throw new UnauthorizedAccessException();
        if (path.Length == 0) return new MobilePlaybackGrant(false, false, false, device.IsOwner, null, null);
        var grants = ReadMobileGrants(connection, transaction, device.AccountId);
        // One command is reused for every library probe. GrantedLibrary sets its $key parameter
        // per library, so the empty key is only a placeholder.
        using var command = Sql(connection, transaction,
            "SELECT 1 FROM library_files WHERE library_key=$key AND file_path=$path COLLATE NOCASE;",
            ("$path", path), ("$key", ""));
        // The origin library wins whenever it is configured and granted, and no file query is run
        // for it. Otherwise the first granted library in configured order whose files include the
        // path is chosen.
        MobileLibrary? GrantedLibrary() =>
            configured.FirstOrDefault(l => l.Id == originLibraryId && grants.Contains(l.Id)) ??
            configured.Where(l => grants.Contains(l.Id)).FirstOrDefault(library =>
            {
                command.Parameters["$key"].Value = library.Id;
                return command.ExecuteScalar() is not null;
            });
        var granted = GrantedLibrary();
        if (granted is null) return new MobilePlaybackGrant(false, false, false, device.IsOwner, null, null);
        MobilePlaybackLocation? location = null;
        if (includeLocation)
        {
            using var locationCommand = Sql(connection, transaction,
                "SELECT e.media_id FROM media_entities e WHERE e.file_path=$path COLLATE NOCASE;", ("$path", path));
            // A location is attached only when the media id parses as a 32-digit hex Guid ("N"
            // format).
            if (locationCommand.ExecuteScalar() is string mediaId && Guid.TryParseExact(mediaId, "N", out _))
                location = new MobilePlaybackLocation(granted.Id, Limit(granted.Name, 160), mediaId);
        }
        var neighbours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An explicit target array takes precedence over the single previous or next path. A null
        // single value becomes an empty list.
        var previousPaths = previousTargets ?? (previous == null ? [] : [previous]);
        var nextPaths = nextTargets ?? (next == null ? [] : [next]);
        if (device.IsOwner)
        {
            // The candidate paths and granted library ids are passed as JSON arrays and expanded
            // with json_each. This lets one query return every neighbour path that lies in some
            // granted library.
            using var reach = Sql(connection, transaction, """
                SELECT DISTINCT f.file_path FROM json_each($paths) p
                JOIN library_files f ON f.file_path=p.value COLLATE NOCASE
                JOIN json_each($libraries) k ON f.library_key=k.value;
                """, ("$paths", JsonSerializer.Serialize(previousPaths.Concat(nextPaths).Distinct(StringComparer.OrdinalIgnoreCase))),
                ("$libraries", JsonSerializer.Serialize(configured
                    .Where(l => grants.Contains(l.Id)).Select(l => l.Id))));
            // The reach query is limited to two seconds, so a slow neighbour check cannot hold up
            // the playback grant.
            reach.CommandTimeout = 2;
            using var rows = reach.ExecuteReader();
            while (rows.Read()) neighbours.Add(rows.GetString(0));
        }
        // The case-insensitive set lets requested paths match stored paths that differ in case.
        // Non-owners receive an empty set and no previous or next permission.
        return new MobilePlaybackGrant(true,
            device.IsOwner && previousPaths.Any(neighbours.Contains),
            device.IsOwner && nextPaths.Any(neighbours.Contains),
            device.IsOwner, location, neighbours);
    }

    internal static string? ResolveMobileLaunch(string bearer, string libraryId, string mediaId)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer,
            AccountPermission.Browse | AccountPermission.ControlPlayback);
        if (device == null || !device.IsOwner) throw new UnauthorizedAccessException();
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId)) return null;
        using var command = Sql(connection, transaction, """
            SELECT e.file_path FROM media_entities e
            JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE
            WHERE e.media_id=$id AND f.library_key=$key LIMIT 1;
            """, ("$id", mediaId), ("$key", libraryId));
        // The result is null when the media id has no file in that library.
        return command.ExecuteScalar() as string;
    }

    internal static bool IsMobileLaunchTargetShared(string bearer, string libraryId, string path)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer,
            AccountPermission.Browse | AccountPermission.ControlPlayback);
        if (device == null || !device.IsOwner) throw new UnauthorizedAccessException();
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId)) return false;
        using var command = Sql(connection, transaction,
            "SELECT 1 FROM library_files WHERE library_key=$key AND file_path=$path COLLATE NOCASE;",
            ("$key", libraryId), ("$path", path));
        return command.ExecuteScalar() != null;
    }

    internal static (string? Previous, string? Next) ReadMobileVideoNeighbours(string bearer,
        string libraryId, string? previous, string? next)
    {
        // With no neighbour requested, the method returns two nulls before any authentication, so
        // no exception can be thrown.
        if (previous == null && next == null) return default;
        using var connection = QuabenorCatalogDatabase.OpenConnection(true);
        using var transaction = connection.BeginTransaction(deferred: true);
        var device = AuthenticateDevice(connection, transaction, bearer,
            AccountPermission.Browse | AccountPermission.ControlPlayback);
        if (device == null || !device.IsOwner) throw new UnauthorizedAccessException();
        if (!ReadMobileGrants(connection, transaction, device.AccountId).Contains(libraryId)) return default;
        // The argument is bound as a media_id and the matching file path in the library is
        // returned. An empty string stands for no match.
        string MediaId(string path)
        {
            using var command = Sql(connection, transaction, """
                SELECT f.file_path FROM media_entities e
                JOIN library_files f ON f.file_path=e.file_path COLLATE NOCASE
                WHERE e.media_id=$id AND f.library_key=$key LIMIT 1;
                """, ("$id", path), ("$key", libraryId));
            return command.ExecuteScalar() as string ?? "";
        }
        // An absent neighbour becomes an empty string here, while an ungranted library gives the
        // null default.
        return (previous == null ? "" : MediaId(previous), next == null ? "" : MediaId(next));
    }

    /// <summary>
    /// The column names are spliced into the SQL text, not bound. The enclosing query must alias
    /// media_entities as e and bind $owner and $account. For owners, the most recently updated
    /// media_progress row wins, with ties ordered by entity_key. Without one, the row keyed
    /// 'location:' plus the file path is used, and then 0. Non-owners read only their own account's
    /// progress, defaulting to 0.
    /// </summary>
    private static string MobileProgressColumn(string ownerColumn, string accountColumn) => $"""
        CASE WHEN $owner THEN COALESCE(
            (SELECT p.{ownerColumn} FROM media_progress p WHERE p.media_id=e.media_id ORDER BY p.updated_ticks DESC,p.entity_key LIMIT 1),
            (SELECT p.{ownerColumn} FROM media_progress p WHERE p.entity_key='location:' || e.file_path), 0)
        ELSE COALESCE((SELECT p.{accountColumn} FROM quabenor_account_media_progress p
                       WHERE p.account_id=$account AND p.media_id=e.media_id),0) END
        """;
}
