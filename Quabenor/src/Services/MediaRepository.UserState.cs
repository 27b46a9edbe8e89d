using System.IO;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class MediaRepository
{
    /// <summary>
    /// Sets the watchlist or hidden flag of a file, only if the flag still holds the expected
    /// value. The check and the write share one transaction, so a change made meanwhile (another
    /// window, the phone, an undo) is never overwritten. A series or season folder gets its media id
    /// in that transaction. False when a file has no media id, when the flag differs from the
    /// expected value, or when the write fails; before is the state read, after the state stored
    /// (before again when nothing was written). A write publishes a "user_state:&lt;field&gt;" change.
    /// </summary>
    public bool TrySetUserState(string path, MediaUserStateField field, bool value, bool expected,
        out MediaUserState before, out MediaUserState after)
    {
        before = after = new MediaUserState(string.Empty, false, false);
        if (string.IsNullOrWhiteSpace(path) || field is not (MediaUserStateField.Watchlist or MediaUserStateField.Hidden))
            return false;
        bool written = false;
        lock (_userStateGate)
        {
            try
            {
                using var connection = QuabenorCatalogDatabase.OpenConnection();
                using var transaction = connection.BeginTransaction();
                using var read = connection.CreateCommand();
                read.Transaction = transaction;
                read.CommandText = """
                    SELECT e.media_id, COALESCE(s.watchlist, 0), COALESCE(s.hidden, 0)
                    FROM media_entities e LEFT JOIN media_user_state s ON s.media_id = e.media_id
                    WHERE e.file_path = $path COLLATE NOCASE LIMIT 1;
                    """;
                read.Parameters.AddWithValue("$path", path);
                using (var reader = read.ExecuteReader())
                {
                    if (reader.Read())
                        before = new MediaUserState(reader.GetString(0), reader.GetInt64(1) != 0, reader.GetInt64(2) != 0);
                    else if (!Directory.Exists(path))
                        return false;
                }
                if (before.MediaId.Length == 0)
                    before = before with { MediaId = QuabenorCatalogDatabase.EnsureMediaId(connection, transaction, path) ?? string.Empty };
                after = before;
                if (before.ValueOf(field) != expected) return false;
                var next = field == MediaUserStateField.Watchlist
                    ? before with { Watchlist = value }
                    : before with { Hidden = value };
                using var write = connection.CreateCommand();
                write.Transaction = transaction;
                write.CommandText = """
                    INSERT INTO media_user_state(media_id, watchlist, hidden, updated_ticks)
                    VALUES($id, $watchlist, $hidden, $now)
                    ON CONFLICT(media_id) DO UPDATE SET watchlist = excluded.watchlist,
                        hidden = excluded.hidden, updated_ticks = excluded.updated_ticks;
                    """;
                write.Parameters.AddWithValue("$id", next.MediaId);
                write.Parameters.AddWithValue("$watchlist", next.Watchlist ? 1 : 0);
                write.Parameters.AddWithValue("$hidden", next.Hidden ? 1 : 0);
                write.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
                write.ExecuteNonQuery();
                transaction.Commit();
                after = next;
                _userStateByPath = null;
                written = true;
            }
            catch (Microsoft.Data.Sqlite.SqliteException)
            {
                return false;
            }
        }
        if (written) PublishChange(new MediaRepositoryChange($"user_state:{field}", after.MediaId, path));
        return written;
    }
}
