/*
 * Derives season and episode numbers from media file paths. It prefers an explicit SxxEyy or NxM
 * tag in the file name; otherwise it combines an ancestor season folder with a leading number in
 * the name. A recognized season folder always overrides the season in the name. Rebind then copies
 * metadata onto the chosen numbers and clears the episode-specific fields.
 */
using FusePlayer.Models;
using System.IO;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

internal static class LocalEpisodeStructure
{
    internal static bool TrySeasonName(string name, out int season)
    {
        season = 0;
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Specials folders are accepted with the season left at 0.
        if (Regex.IsMatch(name.Trim(), @"^(?:Specials?|Spécial|Spéciaux|Speciaux|Spéciales?)(?=$|[\s._\-\[(])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
        // The lookahead rejects S01E01 as a folder name, because E is not a separator. Season 02
        // gives 2, and S.3 gives 3.
        Match match = Regex.Match(name.Trim(), @"^(?:S|Season|Saison)[\s._-]*(?<season>\d{1,3})(?=$|[\s._\-\[(])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success && int.TryParse(match.Groups["season"].Value, out season);
    }

    internal static bool TrySeason(string path, out int season)
    {
        season = 0;
        try
        {
            DirectoryInfo current = Directory.GetParent(Path.GetFullPath(path));
            // Checks the parent and up to four further ancestors, nearest first, so the closest
            // season folder wins.
            for (int depth = 0; current != null && depth < 5; depth++, current = current.Parent)
                if (TrySeasonName(current.Name, out season)) return true;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { return false; }
        return false;
    }

    internal static bool TryEpisodeName(string name, out int episode)
    {
        // The number must start the name, with an optional prefix. E05 gives 5 and 12 - Title
        // gives 12, but Title 12 fails.
        Match match = Regex.Match(name, @"^\s*(?:(?:Épisode|Episode|EP|E)[\s._-]*)?(?<episode>\d{1,4})(?=$|[\s._\-\[(])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        episode = 0;
        return match.Success && int.TryParse(match.Groups["episode"].Value, out episode);
    }

    internal static bool TryNumbers(string path, out int season, out int episode)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // For Show/Season 2/S01E03.mkv, this yields season 2 from the folder and episode 3 from
        // the name.
        if (TryExplicitNumbers(name, out season, out episode)) { if (TrySeason(path, out int folderSeason)) season = folderSeason; return true; }
        return TrySeason(path, out season) && TryEpisodeName(name, out episode);
    }

    internal static bool MatchesNumberedPath(string path, int season, int episode)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        bool hasFolderSeason = TrySeason(path, out int folderSeason);
        // A recognized season folder is authoritative for folder-numbered episodes. This prevents an
        // ambiguous "Venom.2018.S1E2" in season 2 from satisfying S02E02 just because its filename
        // matches.
        if (hasFolderSeason && folderSeason != season) return false;
        // An explicit tag must match both numbers. Without a tag, only a folder season plus a
        // leading episode number can match.
        if (TryExplicitNumbers(name, out int explicitSeason, out int explicitEpisode)) return explicitSeason == season && explicitEpisode == episode;
        return hasFolderSeason && TryEpisodeName(name, out int numberedEpisode) && numberedEpisode == episode;
    }
    private static bool TryExplicitNumbers(string name, out int season, out int episode)
    {
        season = episode = 0;
        // Isolate compact or x notation from title flags, resolution, and numeric
        // components so Sicario.S38E42.2160p.HDR produces 38 and 42 only.
        Match match = Regex.Match(name, @"(?i)(?:\bS(?<season>\d{1,3})\s*E(?<episode>\d{1,4})\b|(?<!\d)(?<season>\d{1,3})\s*x\s*(?<episode>\d{1,4})(?!\d))");
        // 1x05 gives 1 and 5. A name with neither form fails, leaving both values at 0.
        return match.Success && int.TryParse(match.Groups["season"].Value, out season) && int.TryParse(match.Groups["episode"].Value, out episode);
    }

    internal static TmdbMediaMetadata Rebind(TmdbMediaMetadata source, int season, int episode)
    {
        TmdbMediaMetadata item = source.CreateSynchronizationSnapshot();
        // The series id comes from SeriesTmdbId, else from TmdbId for a tv item, else 0. A 0 is
        // stored as a null series id, with TmdbId set to 0.
        int series = source.SeriesTmdbId ?? (string.Equals(source.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ? source.TmdbId : 0);
        item.SeriesTmdbId = series > 0 ? series : null;
        item.TmdbId = series;
        item.MediaType = "episode"; item.SeasonNumber = season; item.EpisodeNumber = episode;
        item.EpisodeAssociationVersion = 0; item.EpisodeAirDate = ""; item.SecondaryText = "";
        item.EpisodeStillLocalPath = null; item.EpisodeStillResolved = false;
        // Evidence is copied into a new dictionary without the episode, episode title, episode
        // still and synopsis keys.
        item.SourceData = (source.SourceData ?? new Dictionary<string, SourceDataEvidence>()).Where(pair => pair.Key is not ("Episode" or "EpisodeTitle" or "EpisodeStill" or "Synopsis")).ToDictionary(pair => pair.Key, pair => pair.Value);
        if (!source.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview)) item.Overview = "";
        // Strips a trailing numbered tag before appending the new one, so Show — S01E02 rebound to
        // 1 and 3 becomes Show — S01E03.
        if (!source.UserEditedFields.HasFlag(TmdbMediaEditedFields.DisplayTitle)) { string baseTitle = Regex.Replace(source.DisplayTitle ?? "", @"\s*[–—-]\s*S\d{1,3}E\d{1,4}$", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim(); item.DisplayTitle = $"{baseTitle} — S{season:00}E{episode:00}"; }
        // Only an episode- poster that the user did not edit is cleared; other posters carry over
        // from the snapshot.
        if (!source.UserEditedFields.HasFlag(TmdbMediaEditedFields.Poster) && Path.GetFileName(source.PosterLocalPath ?? "").StartsWith("episode-", StringComparison.OrdinalIgnoreCase)) item.PosterLocalPath = null;
        item.RuntimeMinutes = null;
        item.MatchedUtc = DateTime.UtcNow;
        return item;
    }
}
