namespace FusePlayer.Services;

/// <summary>
/// The runtime of a media as shown: from TMDB minutes, or from a duration measured on the file.
/// </summary>
internal static class MediaRuntimeFormat
{
    /// <summary>
    /// A measured length in whole minutes, rounded to the nearest and at least 1; null when nothing
    /// was measured (zero, negative or not a number).
    /// </summary>
    internal static int? RoundedMinutes(double seconds)
        => double.IsFinite(seconds) && seconds > 0
            ? Math.Max(1, (int)Math.Round(seconds / 60d, MidpointRounding.AwayFromZero))
            : null;

    /// <summary>
    /// "52 min" or "1 h 05 min"; empty when the runtime is unknown.
    /// </summary>
    internal static string Minutes(int? minutes)
        => minutes is not > 0 ? string.Empty
            : minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00} min"
            : $"{minutes} min";
}
