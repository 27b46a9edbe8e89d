namespace FusePlayer.Services;

/// <summary>
/// Whether the user asked not to be reminded to add a TMDB token. The choice is a marker file in
/// the data folder, so it holds for every later start until a token is saved or it is turned back
/// on.
/// </summary>
internal static class TmdbReminderPreference
{
    private static string MarkerPath => Path.Combine(QuabenorStoragePaths.DataRoot, "tmdb-reminder-off");

    internal static bool IsSuppressed => File.Exists(MarkerPath);

    internal static void SetSuppressed(bool suppressed)
    {
        if (suppressed)
        {
            Directory.CreateDirectory(QuabenorStoragePaths.DataRoot);
            File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("O"));
        }
        else if (File.Exists(MarkerPath))
        {
            File.Delete(MarkerPath);
        }
    }
}
