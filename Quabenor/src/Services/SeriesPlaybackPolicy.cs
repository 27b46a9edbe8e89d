/*
 * Decides which season a local episode file belongs to, whether it is a special, and where
 * playback should start. Season trusts an explicit season 0 first, then a season parsed from the
 * path, then the declared season. A path counts as special when its own name or one of its nearest
 * folders marks it so.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace FusePlayer.Services;

internal static class SeriesPlaybackPolicy
{
    internal static bool IsRegular(int? season, bool customSeason = false) =>
        season is > 0 && !customSeason;

    /// <summary>
    /// Returns the first unwatched item. When all are watched, it returns 0 if replay is allowed
    /// and the list is not empty, and -1 otherwise.
    /// </summary>
    internal static int SelectStartIndex<T>(
        IReadOnlyList<T> regular,
        Func<T, bool> watched,
        bool replayWhenComplete)
    {
        for (int i = 0; i < regular.Count; i++) if (!watched(regular[i])) return i;
        return replayWhenComplete && regular.Count > 0 ? 0 : -1;
    }

    internal static int? Season(string path, int? declaredSeason)
    {
        // An explicit season 0 always wins. A season parsed from the path outranks a positive
        // declared one, but a special path turns it into 0.
        if (declaredSeason == 0) return 0;
        if (LocalEpisodeStructure.TrySeason(path, out int parsedSeason))
            return IsSpecialPath(path) ? 0 : parsedSeason;
        if (declaredSeason is > 0) return declaredSeason;
        if (IsSpecialPath(path)) return 0;
        if (LocalEpisodeStructure.TryNumbers(path, out int implicitSeason, out _)) return implicitSeason;
        return declaredSeason;
    }

    internal static bool IsSpecialPath(string path)
    {
        if (LocalEpisodeStructure.TrySeason(path, out int fileSeason) && fileSeason == 0) return true;
        try
        {
            var parent = Directory.GetParent(Path.GetFullPath(path));
            // Checks up to five parent folders. The first one that parses as a season name decides
            // the result, and a folder named like OVA or Extras marks the file as special. Path
            // errors mean "not special".
            for (int depth = 0; parent is not null && depth < 5; depth++, parent = parent.Parent)
            {
                if (LocalEpisodeStructure.TrySeasonName(parent.Name, out var seasonNumber)) return seasonNumber == 0;
                if (Regex.IsMatch(parent.Name, @"^(?:OVAs?|ONAs?|OAVs?|Bonus|Extras?|Recaps?|Récaps?)(?:[\s._-]+\d+)?$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or
            UnauthorizedAccessException or NotSupportedException) { }
        return false;
    }
}
