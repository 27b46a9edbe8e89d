using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal static partial class LocalAccounts
{
    /// <summary>
    /// Runs the prepared identify command (parameters $library and $path) for one file; null when
    /// the file is no longer in that library's catalogue.
    /// </summary>
    private static string? ReadMobileMediaId(SqliteCommand identify, string path, string libraryId)
    {
        identify.Parameters["$library"].Value = libraryId;
        identify.Parameters["$path"].Value = path;
        return identify.ExecuteScalar() as string;
    }
}
