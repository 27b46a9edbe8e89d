/*
 * Manages the local owner account, paired phone sessions and the single pending phone-pairing
 * invitation, all stored in SQLite tables. PreparePhonePairing creates the schema or migrates it,
 * disables every non-owner row and returns the owner id, which the other methods take as `scope`.
 * ApproveDeviceLocally keeps an invitation in memory under PairingGate, holding only hashes and a
 * derived proof key. A QR, manual or remote redemption consumes that invitation and inserts a
 * session whose token only the phone receives. AuthenticateDevice and HasExistingAndroidPairing
 * accept a session only if it is unrevoked and unexpired, its lifetime equals
 * DeviceSessionLifetime, and it belongs to the enabled role-1 owner.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>
    /// PreparePhonePairing writes this value as the owner's username, both when it inserts the
    /// owner and when it rewrites an existing one.
    /// </summary>
    internal const string LegacyQrCompatibilityLabel = "quabenor-pc";

    // ---------------------------------------------------------------------
    // Added accounts and standalone remote authentication have been retired.
    // Existing `quabenor_accounts` rows are deliberately left untouched because
    // they are useful local-library/browse/history metadata.  The exact
    // owner transitively identifies ordinary Android installations; a
    // dedicated expiring device session then closes the independent
    // media/history socket that pre-dated the pairing application ticket.
    // ---------------------------------------------------------------------
    private const string PhoneScopeMigration = "phone_pairing_without_accounts_v1";

    /// <summary>
    /// Stored in password_version when the owner row is inserted; the salt and hash beside it are
    /// random bytes, so no password is derived from them.
    /// </summary>
    private const int PasswordVersion = 1;

    /// <summary>
    /// Plain CREATE statements with no IF NOT EXISTS, run once per database; the CHECKs fix salt
    /// and hash sizes (16 and 32 bytes), bound permissions to 0..1023 and require an owner to be
    /// enabled with role 1.
    /// </summary>
    private const string Schema = """
        CREATE TABLE quabenor_accounts (
            id TEXT PRIMARY KEY NOT NULL, username TEXT NOT NULL COLLATE NOCASE UNIQUE,
            display_name TEXT NOT NULL, email TEXT, role INTEGER NOT NULL CHECK(role IN (1,2,3)),
            permissions INTEGER NOT NULL CHECK(permissions BETWEEN 0 AND 1023),
            enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),
            is_owner INTEGER NOT NULL CHECK(is_owner IN (0,1)),
            created_utc INTEGER NOT NULL, last_login_utc INTEGER,
            password_version INTEGER NOT NULL, password_salt BLOB NOT NULL CHECK(length(password_salt)=16),
            password_hash BLOB NOT NULL CHECK(length(password_hash)=32),
            CHECK(is_owner=0 OR (enabled=1 AND role=1))
        );
        CREATE UNIQUE INDEX quabenor_one_local_owner ON quabenor_accounts(is_owner) WHERE is_owner=1;
        CREATE TABLE quabenor_device_sessions (
            id TEXT PRIMARY KEY NOT NULL, account_id TEXT NOT NULL REFERENCES quabenor_accounts(id),
            device_name TEXT NOT NULL, token_hash BLOB UNIQUE NOT NULL CHECK(length(token_hash)=32),
            created_utc INTEGER NOT NULL, expires_utc INTEGER NOT NULL CHECK(expires_utc>created_utc),
            revoked_utc INTEGER
        );
        CREATE INDEX quabenor_sessions_by_account ON quabenor_device_sessions(account_id);
        CREATE TABLE quabenor_account_media_progress (
            account_id TEXT NOT NULL REFERENCES quabenor_accounts(id),
            media_id TEXT NOT NULL,
            position_ms INTEGER NOT NULL CHECK(position_ms>=0),
            duration_ms INTEGER NOT NULL CHECK(duration_ms>=0),
            watched INTEGER NOT NULL CHECK(watched IN (0,1)),
            updated_utc INTEGER NOT NULL, PRIMARY KEY(account_id,media_id)
        );
        -- Keep measured history even when a catalogue entry is removed or
        -- reconciled to an alias, as with the existing owner history.
        CREATE TABLE quabenor_account_watch_intervals (
            account_id TEXT NOT NULL REFERENCES quabenor_accounts(id),
            interval_id TEXT NOT NULL, session_id TEXT NOT NULL, group_id TEXT NOT NULL,
            media_id TEXT NOT NULL, started_ticks INTEGER NOT NULL, ended_ticks INTEGER NOT NULL,
            local_day TEXT NOT NULL, played_ms INTEGER NOT NULL CHECK(played_ms>=0),
            from_ms INTEGER NOT NULL, to_ms INTEGER NOT NULL, duration_ms INTEGER NOT NULL,
            reached_watched INTEGER NOT NULL DEFAULT 0, maximum_position_ms INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY(account_id,interval_id)
        );
        CREATE INDEX quabenor_account_history ON quabenor_account_watch_intervals(account_id,started_ticks,interval_id);
        """;

    /// <summary>
    /// Holds at most one invitation; it is read and replaced only under PairingGate and cleared on
    /// expiry, cancellation, replacement or redemption.
    /// </summary>
    private static PendingPairing? _pendingPairing;

    // Unambiguous one-time code alphabets; no separators are shown or accepted.
    private const string InvitationAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Per-account library grants; the ON DELETE CASCADE removes an account's grants together with
    /// its row.
    /// </summary>
    private const string MobileGrantsSchema = """
        CREATE TABLE IF NOT EXISTS quabenor_mobile_library_grants (
            account_id TEXT NOT NULL REFERENCES quabenor_accounts(id) ON DELETE CASCADE,
            library_key TEXT NOT NULL,
            PRIMARY KEY (account_id, library_key)
        );
        """;

    private static IReadOnlyDictionary<string, string[]>? _configuredMobileLibraries;

    /// <summary>
    /// Unlike a direct call to PreparePhonePairing, this never creates the schema on a fresh
    /// database, and it discards the returned scope.
    /// </summary>
    internal static void RetireLegacyProfilesIfPresent()
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // Nothing happens on a database without quabenor_accounts, or once the migration flag reads
        // "1".
        if (IsActivated(connection)
            && QuabenorCatalogDatabase.ReadState(connection, PhoneScopeMigration) != "1")
            PreparePhonePairing();
    }

    /// <summary>
    /// Returns the owner id used as `scope` everywhere else, creating tables and owner as needed;
    /// the whole migration runs in one transaction, so a failure leaves the previous state.
    /// </summary>
    internal static string PreparePhonePairing()
    {
        // Pairing is refused while a restore runs or after one has been applied in this process.
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess)
            throw new InvalidOperationException("Redémarrez Quabenor après la restauration pour associer un appareil.");
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // WAL frames/deleted pages must not retain a superseded legacy secret.
        using (var secure = Sql(connection, null, "PRAGMA secure_delete=ON;"))
            secure.ExecuteNonQuery();
        // Everything that follows shares this transaction, so the revoke, retire, owner write and
        // migration flag commit together or not at all.
        using var tx = connection.BeginTransaction();

        // Schema uses plain CREATE TABLE, so it may only run when quabenor_accounts is absent;
        // otherwise it would fail and roll back the transaction.
        if (!IsActivated(connection, tx))
        {
            using var schema = Sql(connection, tx, Schema);
            schema.ExecuteNonQuery();
        }
        // Looked up before the flag check, because the fast path needs both an owner and the flag;
        // a flag of "1" without an owner falls through and recreates the owner.
        var scope = FindPhoneScope(connection, tx);
        // Reads the flag through the open transaction, so it sees the same snapshot as the owner
        // lookup.
        using var migrationState = Sql(connection, tx,
            "SELECT 1 FROM catalog_state WHERE key=$key AND value='1';",
            ("$key", PhoneScopeMigration));
        // Fast path for an already migrated database: nothing is revoked or rewritten, and only
        // mobile sharing is brought up to date.
        if (scope != null && migrationState.ExecuteScalar() != null)
        {
            // Account bodies are already disabled and passwords randomized;
            // no plaintext secret is generated or retained by an idle check or
            // an ordinary update.
            UpgradeMobileSharing(connection, tx, scope);
            tx.Commit();
            return scope;
        }

        // Preserve historical accounts for possible future use, but force all
        // pre-upgrade access back through authenticated current sessions.
        using (var revoke = Sql(connection, tx,
            "UPDATE quabenor_device_sessions SET revoked_utc=$now\n" +
            "WHERE revoked_utc IS NULL AND account_id IN (SELECT id FROM quabenor_accounts WHERE is_owner=0);",
            ("$now", DateTime.UtcNow.Ticks)))
            revoke.ExecuteNonQuery();

        // Overwrite logins, metadata, and passwords of retired profiles and
        // keep only the exact local owner.
        var hasEmail = HasEmailColumn(connection, tx);
        var clearEmail = hasEmail ? ",email=NULL" : "";
        // Prefixing the primary key keeps every retired username unique under the NOCASE UNIQUE
        // constraint, and the fresh random salt and hash replace whatever credential was stored.
        using (var retire = Sql(connection, tx,
            "UPDATE quabenor_accounts SET username='retired-profile-' || id,display_name='',\n" +
            "    enabled=0,password_salt=randomblob(16),password_hash=randomblob(32),last_login_utc=NULL" + clearEmail + "\n" +
            "WHERE is_owner=0;"))
            retire.ExecuteNonQuery();
        // No usable owner exists, either on a fresh schema or because the owner row is disabled or
        // has another role.
        if (scope == null)
        {
            // Use only columns present in every schema version.
            scope = Guid.NewGuid().ToString("N");
            // Only the owner may be inserted here: quabenor_one_local_owner allows a single is_owner=1
            // row, and the CHECK forces it to be enabled with role 1.
            using var owner = Sql(connection, tx,
                "INSERT INTO quabenor_accounts(id,username,display_name,role,permissions,enabled,is_owner,\n" +
                "    created_utc,password_version,password_salt,password_hash)\n" +
                "VALUES($id,$label,'Quabenor Windows',1,$permissions,1,1,$now,$version,randomblob(16),randomblob(32));",
                ("$id", scope), ("$label", LegacyQrCompatibilityLabel),
                ("$permissions", (long)AccountPermission.All),
                ("$now", DateTime.UtcNow.Ticks), ("$version", PasswordVersion));
            // If a disabled or non-role-1 owner row still exists, this insert violates
            // quabenor_one_local_owner and the whole transaction fails.
            owner.ExecuteNonQuery();
            // A new owner starts with an empty JSON array as its mobile sharing state.
            QuabenorCatalogDatabase.WriteState(connection, tx, MobileSharingStateKey(scope), "[]");
        }
        else
        {
            // Neutralize the existing owner's login and secret.
            using var cleanup = Sql(connection, tx,
                "UPDATE quabenor_accounts SET username=$label,display_name='Quabenor Windows',\n" +
                "    password_salt=randomblob(16),password_hash=randomblob(32),last_login_utc=NULL" + clearEmail + "\n" +
                "WHERE id=$id AND is_owner=1;",
                ("$label", LegacyQrCompatibilityLabel), ("$id", scope));
            // The is_owner=1 guard keeps the rewrite from touching any retired row that might
            // share the id.
            cleanup.ExecuteNonQuery();
            // The existing owner keeps its sharing state and has it upgraded, whereas a new owner
            // gets "[]".
            UpgradeMobileSharing(connection, tx, scope);
        }
        // Written in the same transaction, so the flag is set only when the retirement above has
        // also been committed.
        QuabenorCatalogDatabase.WriteState(connection, tx, PhoneScopeMigration, "1");
        tx.Commit();
        return scope;
    }

    /// <summary>
    /// Lists the owner's sessions newest first, with expiry and a revoked flag; expired sessions
    /// stay in the list, and any session whose lifetime differs from DeviceSessionLifetime is left
    /// out.
    /// </summary>
    internal static IReadOnlyList<PairedPhone> LoadPairedPhones(string scope)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // Returns an empty list rather than creating tables on a database that has never been
        // prepared.
        if (!IsActivated(connection)) return Array.Empty<PairedPhone>();
        using var command = Sql(connection, null,
            "SELECT id,device_name,expires_utc,revoked_utc\n" +
            "FROM quabenor_device_sessions\n" +
            "WHERE account_id=$scope AND expires_utc-created_utc=$lifetime\n" +
            "ORDER BY created_utc DESC;",
            ("$scope", scope), ("$lifetime", DeviceSessionLifetime.Ticks));
        // The columns are read in SELECT order: id, device_name, expires_utc, and then
        // revoked_utc, which only reports whether it is null.
        using var reader = command.ExecuteReader();
        var phones = new List<PairedPhone>();
        while (reader.Read())
            phones.Add(new PairedPhone(reader.GetString(0), reader.GetString(1),
                AsUtc(reader.GetInt64(2)), !reader.IsDBNull(3)));
        return phones;
    }

    /// <summary>
    /// Throws if `scope` is no longer the active owner; otherwise revokes the session, and an
    /// unknown, foreign or already revoked id updates nothing without raising an error.
    /// </summary>
    internal static void RevokePairedPhone(string scope, string sessionId)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // Deferred transaction; it holds the owner check and the update together, so the check and
        // the write commit as one.
        using var tx = connection.BeginTransaction();
        if (FindPhoneScope(connection, tx) != scope) throw new InvalidOperationException("L’autorisation de ce PC n’est plus disponible.");
        using var command = Sql(connection, tx,
            "UPDATE quabenor_device_sessions SET revoked_utc=$now\n" +
            "WHERE id=$id AND account_id=$scope AND revoked_utc IS NULL AND expires_utc-created_utc=$lifetime;",
            ("$id", sessionId), ("$scope", scope), ("$now", DateTime.UtcNow.Ticks),
            ("$lifetime", DeviceSessionLifetime.Ticks));
        command.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// The presence of quabenor_accounts is the activation marker; no row content is inspected.
    /// </summary>
    private static bool IsActivated(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = Sql(connection, transaction,
            "SELECT 1 FROM sqlite_schema WHERE type='table' AND name='quabenor_accounts';");
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Takes a transaction so that it sees the table inside the migration that may have just
    /// created it.
    /// </summary>
    private static bool HasEmailColumn(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = Sql(connection, transaction,
            "SELECT 1 FROM pragma_table_info('quabenor_accounts') WHERE name='email';");
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Yields null when no owner exists or when the owner is disabled or has a role other than 1,
    /// so callers compare the result with their `scope` and treat null as a mismatch.
    /// </summary>
    private static string? FindPhoneScope(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = Sql(connection, transaction,
            "SELECT id FROM quabenor_accounts WHERE is_owner=1 AND enabled=1 AND role=1;");
        // quabenor_one_local_owner allows at most one owner row, so at most one id can match.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Shared precondition for actions that need a prepared database with a live owner.
    /// </summary>
    private static void RequireOwner(SqliteConnection connection, SqliteTransaction transaction)
    {
        if (!IsActivated(connection, transaction) || FindPhoneScope(connection, transaction) == null)
            throw new InvalidOperationException("Ouvrez les paramètres de connexion du téléphone dans Quabenor Windows.");
    }

    /// <summary>
    /// Every *_utc column stores DateTime.UtcNow.Ticks, so this rebuilds the DateTime with Utc
    /// kind.
    /// </summary>
    private static DateTime AsUtc(long ticks) => new(ticks, DateTimeKind.Utc);

    /// <summary>
    /// Null argument values become DBNull; the caller owns the returned command and disposes it.
    /// </summary>
    private static SqliteCommand Sql(SqliteConnection connection,
        SqliteTransaction? transaction, string text, params (string Name, object? Value)[] args)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = text;
        foreach (var arg in args) command.Parameters.AddWithValue(arg.Name, arg.Value ?? DBNull.Value);
        return command;
    }

    #region Temporary one-device QR authorization (no Android credentials)

    /// <summary>
    /// Creates a new invitation for the owner `scope`, replacing any previous one, and returns the
    /// plaintext secrets once; only hashes and a derived proof key remain in memory.
    /// </summary>
    internal static PairingInvitation ApproveDeviceLocally(
        string scope, IReadOnlyList<System.Net.IPAddress> addresses,
        byte[]? remoteAuthorization = null)
    {
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess)
            throw new InvalidOperationException("Redémarrez Quabenor après la restauration pour associer un appareil.");
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // The immediate transaction only reads, validating owner and scope, and commits before any
        // secret is generated, so nothing is written to the database.
        using var tx = connection.BeginTransaction(deferred: false);
        RequireOwner(connection, tx);
        if (FindPhoneScope(connection, tx) != scope)
            throw new InvalidOperationException("L’autorisation de ce PC n’est plus disponible.");
        tx.Commit();

        // Keep Android's historical 64-hex QR/session format while ensuring
        // the visual QR entropy lives only on the Windows computer and expires.
        var authorization = NewSecret(32);
        // Ten symbols drawn uniformly from the 32-character alphabet give 32^10, about 1.1e15,
        // possible codes (50 bits).
        var invitationCode = string.Create(10, 0, (chars, _) =>
        {
            for (var i = 0; i < chars.Length; ++i)
                chars[i] = InvitationAlphabet[RandomNumberGenerator.GetInt32(InvitationAlphabet.Length)];
        });
        // Random input for the manual codes, encoded per address together with the address itself
        // and wiped in the outer finally.
        var manualSecret = RandomNumberGenerator.GetBytes(12);
        try
        {
            var urls = addresses
                .Select(address => (Address: address.ToString(),
                    Code: QuabenorManualPairingCode.Encode(address, manualSecret)))
                .ToArray();
            // Only the SHA-256 of this derived value is kept (ManualDigest), and the raw value is
            // zeroed straight after.
            var authenticator = QuabenorManualPairingCode.DeriveAuthorization(manualSecret);
            try
            {
                lock (PairingGate)
                {
                    // Only one visible, time-limited authorization is meaningful.
                    ClearPendingPairingLocked();
                    // Argument order: scope, hashed code key, QR digest, manual digest, proof key,
                    // remote digest; the remote digest stays null unless remoteAuthorization was
                    // passed.
                    _pendingPairing = new PendingPairing(scope, InvitationKey(invitationCode),
                        SecretDigest(authorization), SHA256.HashData(authenticator),
                        QuabenorManualPairingCode.DeriveProofKey(manualSecret),
                        remoteAuthorization == null ? null : SHA256.HashData(remoteAuthorization));
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(authenticator);
            }
            // The expiry returned to the caller is computed from PairingLifetime at return time.
            return new PairingInvitation(invitationCode,
                DateTime.UtcNow + PairingLifetime, authorization, urls);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(manualSecret);
        }
    }

    /// <summary>
    /// Returns null for a nonce that is not 64 uppercase hex characters, during or after a restore,
    /// or when no live invitation exists; otherwise proves with the stored proof key and never
    /// consumes the invitation.
    /// </summary>
    internal static string? ProveManualInvitation(string nonce, string fingerprint)
    {
        if (nonce == null || !IsHexSecret(nonce, 64)
            || QuabenorBackupService.RestorationInProgress
            || QuabenorBackupService.RestorationAppliedThisProcess) return null;
        lock (PairingGate)
        {
            // An expired invitation is wiped here instead of waiting for another caller.
            if (_pendingPairing is { Expired: true }) ClearPendingPairingLocked();
            return _pendingPairing is { } pending
                ? QuabenorManualPairingCode.Prove(pending.ProofKey, nonce, fingerprint)
                : null;
        }
    }

    /// <summary>
    /// Ignores malformed codes and clears the invitation only when the code's hash matches, so an
    /// old code cannot cancel a newer invitation.
    /// </summary>
    internal static void CancelDeviceInvitation(string code)
    {
        if (code.Length != 10 || !code.All(InvitationAlphabet.Contains)) return;
        var key = InvitationKey(code);
        lock (PairingGate)
        {
            if (_pendingPairing?.Key == key)
                ClearPendingPairingLocked();
        }
    }

    /// <summary>
    /// Expiry makes this return false but leaves the cleanup to ProveManualInvitation or
    /// redemption.
    /// </summary>
    internal static bool IsDeviceInvitationPending(string code)
    {
        if (code.Length != 10 || !code.All(InvitationAlphabet.Contains)) return false;
        var key = InvitationKey(code);
        lock (PairingGate)
            return _pendingPairing is { Expired: false } pending && pending.Key == key;
    }

    /// <summary>Redeems the Android-added authorization for one long-lived session.</summary>
    internal static IssuedDeviceSession? RedeemQrInvitation(string code, string authorization, string deviceName)
    {
        // The code selects the QR digest path and must match the current invitation's key.
        if (code == null || code.Length != 10 || !code.All(InvitationAlphabet.Contains)) return null;
        return RedeemInvitation(InvitationKey(code), authorization, deviceName);
    }

    /// <summary>
    /// A null QR key selects ManualDigest as the expected hash.
    /// </summary>
    internal static IssuedDeviceSession? RedeemManualInvitation(string authorization, string deviceName)
    {
        return RedeemInvitation(null, authorization, deviceName);
    }

    /// <summary>
    /// Checks RemoteDigest, which is null unless approval received remoteAuthorization, so such an
    /// invitation rejects every remote attempt.
    /// </summary>
    internal static IssuedDeviceSession? RedeemRemoteInvitation(string authorization, string deviceName)
    {
        return RedeemInvitation(null, authorization, deviceName, remote: true);
    }

    /// <summary>
    /// Returns null on every rejection; on success the pending invitation is consumed and one
    /// session row is inserted.
    /// </summary>
    private static IssuedDeviceSession? RedeemInvitation(string? qrKey, string authorization, string? deviceName, bool remote = false)
    {
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess
            || authorization == null || !IsHexSecret(authorization, 64)) return null;
        deviceName = deviceName?.Trim();
        // After trimming, "  Phone  " becomes "Phone"; empty names, names over 80 characters or
        // names with control characters are rejected.
        if (deviceName is not { Length: >= 1 and <= 80 } || deviceName.Any(char.IsControl)) return null;
        // Hash of the decoded 32 bytes, compared with the stored digest and zeroed in the finally
        // block.
        var digest = SecretDigest(authorization);
        try
        {
            PendingPairing? pending;
            // First pass only verifies; a wrong secret returns null without clearing, so a bad
            // guess does not cancel the invitation.
            lock (PairingGate)
            {
                if (_pendingPairing is { Expired: true })
                    ClearPendingPairingLocked();
                pending = _pendingPairing;
                if (pending == null || (qrKey != null && pending.Key != qrKey))
                    return null;
                // Example: a QR redemption checks Digest, a manual one checks ManualDigest, and a
                // remote one checks RemoteDigest.
                var expected = remote ? pending.RemoteDigest
                    : qrKey == null ? pending.ManualDigest : pending.Digest;
                // FixedTimeEquals takes the same time wherever the bytes first differ.
                if (expected == null
                    || !CryptographicOperations.FixedTimeEquals(expected, digest))
                    return null;
            }

            // A restoration can begin after pairing has become pending.  The
            // one-shot authorization must fail closed at redemption, not merely
            // when the QR/manual code was initially displayed.
            using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
            using var tx = connection.BeginTransaction();
            // Checked again inside the transaction, since the owner may have changed since
            // approval.
            if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess
                || !IsActivated(connection, tx)
                || FindPhoneScope(connection, tx) != pending.Scope)
                return null;
            // Second pass consumes the invitation: if it has been replaced, cleared or has expired
            // since the first check, ReferenceEquals or Expired fails, so of two concurrent
            // redeemers only one gets through.
            lock (PairingGate)
            {
                // Every redemption atomically consumes _pendingPairing.
                if (!ReferenceEquals(pending, _pendingPairing) || pending.Expired)
                    return null;
                // Consumed before the insert, so a failed insert still leaves no reusable
                // invitation.
                ClearPendingPairingLocked();
            }
            // Only the SHA-256 of this token's bytes goes into token_hash; the hex text reaches
            // the phone once, in the return value.
            var token = NewSecret(32);
            var now = DateTime.UtcNow;
            // The session lifetime is fixed at issue; it is never renewed.
            var expires = now + DeviceSessionLifetime;
            // expires minus created is exactly DeviceSessionLifetime.Ticks, the equality every
            // session query filters on.
            using var command = Sql(connection, tx,
                "INSERT INTO quabenor_device_sessions(id,account_id,device_name,token_hash,created_utc,expires_utc)\n" +
                "VALUES($id,$scope,$name,$hash,$now,$expires);",
                ("$id", Guid.NewGuid().ToString("N")), ("$scope", pending.Scope),
                ("$name", deviceName), ("$hash", SecretDigest(token)),
                ("$now", now.Ticks), ("$expires", expires.Ticks));
            command.ExecuteNonQuery();
            tx.Commit();
            return new IssuedDeviceSession(token, expires);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    // Owner access is an exact invariant: treat a malformed, stale, retired,
    // or disabled role as absent rather than upgrading it.
    private static AuthenticatedDevice? AuthenticateDevice(
        SqliteConnection connection, SqliteTransaction? transaction,
        string? bearer, AccountPermission permission)
    {
        // The request must name at least one permission and only bits inside All; the bearer must
        // be 64 uppercase hex.
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess
            || permission == AccountPermission.None || (permission & ~AccountPermission.All) != 0
            || bearer == null || !IsHexSecret(bearer, 64) || !IsActivated(connection, transaction)) return null;
        // Finds the session by token hash; it must be unrevoked, unexpired, of the standard
        // lifetime and owned by the enabled role-1 owner.
        using var command = Sql(connection, transaction,
            "SELECT s.id,a.id,a.permissions\n" +
            "FROM quabenor_device_sessions s JOIN quabenor_accounts a ON a.id=s.account_id\n" +
            "WHERE s.token_hash=$hash AND s.revoked_utc IS NULL AND s.expires_utc>$now\n" +
            "  AND s.expires_utc-s.created_utc=$lifetime AND a.enabled=1 AND a.is_owner=1 AND a.role=1;",
            ("$hash", SecretDigest(bearer)), ("$now", DateTime.UtcNow.Ticks),
            ("$lifetime", DeviceSessionLifetime.Ticks));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Stored bits are masked to All, and every requested bit must be present; for example,
        // asking for Administer when the row lacks it yields null.
        var granted = (AccountPermission)reader.GetInt64(2) & AccountPermission.All;
        return (granted & permission) != permission ? null : new AuthenticatedDevice(
            reader.GetString(0), reader.GetString(1), true, granted);
    }

    /// <summary>
    /// Public wrapper that takes PairingGate before clearing.
    /// </summary>
    internal static void ClearPendingDeviceInvitations()
    {
        lock (PairingGate) ClearPendingPairingLocked();
    }

    /// <summary>
    /// Callers must hold PairingGate. The field is detached first, then its digests and proof key
    /// are wiped in place, so any reference still held sees zeros.
    /// </summary>
    private static void ClearPendingPairingLocked()
    {
        var pending = _pendingPairing;
        if (pending == null) return;
        _pendingPairing = null;
        CryptographicOperations.ZeroMemory(pending.Digest);
        CryptographicOperations.ZeroMemory(pending.ManualDigest);
        CryptographicOperations.ZeroMemory(pending.ProofKey);
        if (pending.RemoteDigest is { } remoteDigest)
            CryptographicOperations.ZeroMemory(remoteDigest);
    }

    /// <summary>Existing Android installation can continue directly; new ones remain credentialless over discovery.</summary>
    internal static bool HasExistingAndroidPairing()
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        // Immediate transaction, taken only for a consistent read.
        using var tx = connection.BeginTransaction(deferred: false);
        // Returns false on a database that has never been prepared.
        if (!IsActivated(connection, tx)) return false;
        // True when at least one live session with standard lifetime belongs to the enabled owner
        // and that owner has the BrowseLibrary bit.
        using var command = Sql(connection, tx,
            "SELECT 1 FROM quabenor_device_sessions s JOIN quabenor_accounts a ON a.id=s.account_id\n" +
            "WHERE s.revoked_utc IS NULL AND s.expires_utc > $now\n" +
            "    AND s.expires_utc - s.created_utc = $lifetime AND a.enabled=1 AND a.is_owner=1 AND a.role=1\n" +
            "    AND (a.permissions & $browse)=$browse\nLIMIT 1;",
            ("$now", DateTime.UtcNow.Ticks),
            ("$lifetime", DeviceSessionLifetime.Ticks),
            ("$browse", (long)AccountPermission.BrowseLibrary));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>Invalidates all historical first-generation phone sessions after a restore.</summary>
    internal static void RevokeDeviceSessionsAfterDatabaseReplacement(
        SqliteConnection connection, SqliteTransaction transaction,
        bool discardOldCheckpoints)
    {
        // Does nothing when the restored database has no accounts table.
        if (!IsActivated(connection, transaction)) return;
        // One timestamp serves both the revocation and the watch cutoff, so the two values match.
        var now = DateTime.UtcNow.Ticks;
        using var command = Sql(connection, transaction,
            "UPDATE quabenor_device_sessions SET revoked_utc=$now WHERE revoked_utc IS NULL;",
            ("$now", now));
        command.ExecuteNonQuery();
        // The cutoff is stored as invariant-culture tick text and only when requested.
        if (discardOldCheckpoints)
            QuabenorCatalogDatabase.WriteState(connection, transaction,
                "account_watch_restore_cutoff",
                now.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    #endregion

    #region Credential cryptography shared with Android's legacy format

    /// <summary>
    /// Returns 2 × bytes uppercase hex characters; the raw bytes are zeroed once encoded.
    /// </summary>
    private static string NewSecret(int bytes)
    {
        var data = RandomNumberGenerator.GetBytes(bytes);
        try { return Convert.ToHexString(data); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    /// <summary>
    /// Only uppercase hex passes, the form Convert.ToHexString produces; a lowercase "ab…" secret
    /// is rejected.
    /// </summary>
    private static bool IsHexSecret(string value, int length) =>
        value.Length == length && value.All(c =>
            (c is >= '0' and <= '9') || (c is >= 'A' and <= 'F'));

    /// <summary>
    /// Hashes the decoded bytes, not the text. Callers validate with IsHexSecret first, since other
    /// input would fail decoding.
    /// </summary>
    private static byte[] SecretDigest(string value)
    {
        var secret = Convert.FromHexString(value);
        try { return SHA256.HashData(secret); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }

    /// <summary>
    /// The invitation is matched by this hex SHA-256 of the code's ASCII bytes, so the code itself
    /// is never stored.
    /// </summary>
    private static string InvitationKey(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(code)));

    #endregion

    /// <summary>
    /// True only for a valid phone session whose owner permissions include Administer.
    /// </summary>
    internal static bool CanCloseWindowsFromAndroid(string? bearer)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection(create: true);
        using var transaction = connection.BeginTransaction(deferred: false);
        return AuthenticateDevice(connection, transaction, bearer, AccountPermission.Administer) is not null;
    }
}
