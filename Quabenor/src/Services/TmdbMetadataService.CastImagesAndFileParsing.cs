/*
 * Turns TMDB data into local library metadata: it builds cast lists and caches their portraits,
 * picks a trailer link, and derives a search title, year, season and episode from a file path.
 * LoadSeriesCastAsync fetches series credits and hands them to CacheCastImagesAsync, which
 * resolves each portrait through CacheImageAsync with at most eight downloads at once.
 * CacheImageAsync reuses a cached file of either size variant where it can and otherwise schedules
 * a network download. ParseFileName feeds both RebindSeriesMetadataToCanonical, which moves an
 * entry onto a chosen show while keeping user edits, and BindPortableAssociationToDestination.
 */
using FusePlayer.Models;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Reports a failed request to progress as "NetworkFailure" with either the HTTP status code or
    /// "NetworkError", then rethrows, so callers still see the exception.
    /// </summary>
    private async Task<T?> GetAssociationSearchJsonAsync<T>(
        string route, string token, CancellationToken cancellation, Action<string, string>? progress)
    {
        try { return await GetAsync<T>(route, token, cancellation, false, BackgroundWorkPriority.Interaction, progress).ConfigureAwait(false); }
        catch (HttpRequestException ex)
        { progress?.Invoke("NetworkFailure", ex.StatusCode is { } code ? $"HTTP {(int)code}" : "NetworkError"); throw; }
    }

    /// <summary>
    /// Compares position by position, so the same members in a different order are unequal. Null
    /// and empty lists count as equal. Id, name and character must match exactly, while portrait
    /// paths ignore case.
    /// </summary>
    private static bool AreCastMembersEquivalent(
        IReadOnlyList<TmdbCastMemberMetadata>? first, IReadOnlyList<TmdbCastMemberMetadata>? second)
    {
        if (first is not { Count: > 0 }) return second is null or { Count: 0 };
        if (second is null || first.Count != second.Count) return false;
        for (var index = 0; index < first.Count; index++) {
            var left = first[index]; var right = second[index];
            if (left.TmdbId != right.TmdbId || !string.Equals(left.Name, right.Name, StringComparison.Ordinal) ||
                !string.Equals(left.Character, right.Character, StringComparison.Ordinal) ||
                !string.Equals(left.ProfileLocalPath, right.ProfileLocalPath, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the aggregate cast when it has entries and the plain credits cast otherwise. Members
    /// with non-positive ids are dropped, and duplicates keep their first occurrence. The result
    /// keeps input order because Task.WhenAll returns results in task order.
    /// </summary>
    private async Task<List<TmdbCastMemberMetadata>> CacheCastImagesAsync(
        TmdbCredits? credits, string? token, CancellationToken cancellationToken,
        TmdbAggregateCredits? aggregateCredits = null)
    {
        var result = new List<TmdbCastMemberMetadata>();
        // Aggregate roles become one character string: blank roles are dropped and
        // case-insensitive repeats removed, so roles "Ann", "ann" and "" yield "Ann", while "Ann"
        // and "Bo" yield "Ann / Bo".
        var actingMembers =
            aggregateCredits?.Cast is { Count: > 0 } aggregateCast
                ? [.. aggregateCast.Where(member => member.Id > 0).DistinctBy(member => member.Id).Select(member => new TmdbCastEntry {
                    Id = member.Id, Name = member.Name, ProfilePath = member.ProfilePath,
                    Character = string.Join(" / ", (member.Roles ?? [])
                        .Select(role => role.Character).Where(character => !string.IsNullOrWhiteSpace(character))
                        .Distinct(StringComparer.OrdinalIgnoreCase)) })]
                : (credits?.Cast ?? []).Where(member => member.Id > 0).DistinctBy(member => member.Id);
        // Caps concurrent portrait downloads at eight. Release sits in finally so a failed
        // download frees its slot, but any failure still faults Task.WhenAll and the whole method
        // throws.
        using var gate = new SemaphoreSlim(8, 8);
        var cast = await Task.WhenAll(actingMembers.Select(async member =>
        {
            // The element scope is entered before waiting on the gate, so queued work is already
            // tagged with the person and "Portrait".
            using var elementScope = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Person(member.Id, member.Name, "Portrait"));
            await gate.WaitAsync(cancellationToken);
            try {
                // A member without a usable profile path gets a null image and still stays in the
                // list.
                var image = await CacheImageAsync(member.ProfilePath, "person", member.Id, token, cancellationToken);
                return new TmdbCastMemberMetadata {
                    TmdbId = member.Id,
                    Name = member.Name ?? string.Empty,
                    Character = member.Character ?? string.Empty,
                    ProfileLocalPath = image
                };
            } finally { gate.Release(); }
        }));
        result.AddRange(cast);
        return result;
    }

    /// <summary>
    /// A non-positive series id returns an empty list without any request. The first call asks for
    /// the detail with credits and aggregate_credits appended in the resolved language.
    /// </summary>
    private async Task<List<TmdbCastMemberMetadata>> LoadSeriesCastAsync(
        int seriesId, string? language, string? token, CancellationToken cancellationToken)
    {
        if (seriesId <= 0) return [];
        var culture = ResolveLanguage(language);
        var detail = await GetAsync<TmdbTvDetail>(
            $"tv/{seriesId}?language={Uri.EscapeDataString(culture)}&append_to_response=credits,aggregate_credits", token, cancellationToken);
        var canonical = await CacheCastImagesAsync(detail.Credits, token, cancellationToken, detail.AggregateCredits);
        if (canonical.Count > 0) return canonical;
        // Only when the appended credits yield no members is aggregate_credits requested on its
        // own, without a language parameter.
        var aggregate = await GetAsync<TmdbAggregateCredits>($"tv/{seriesId}/aggregate_credits", token, cancellationToken);
        return await CacheCastImagesAsync(null, token, cancellationToken, aggregate);
    }

    /// <summary>
    /// Considers only YouTube videos that have a key. "Trailer" types sort ahead of all others, and
    /// official ones come first within each group, so an unofficial trailer beats an official
    /// teaser. Returns null when nothing qualifies.
    /// </summary>
    private static string? FindTrailerUrl(TmdbVideos? videos)
    {
        var video = (videos?.Results ?? [])
            .Where(video => string.Equals(video.Site, "YouTube", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(video.Key))
            .OrderByDescending(video => string.Equals(video.Type, "Trailer", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(video => video.Official)
            .FirstOrDefault();
        return !string.IsNullOrWhiteSpace(video?.Key) ? $"https://www.youtube.com/watch?v={video!.Key}" : null;
    }

    /// <summary>
    /// Returns a local file path or null. A blank path or a non-positive identifier skips all work.
    /// </summary>
    private async Task<string?> CacheImageAsync(
        string? imagePath, string kind, int identifier, string? token, CancellationToken cancellationToken,
        bool verifyExisting = false)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || identifier <= 0) return null;
        var extension = Path.GetExtension(imagePath);
        // A missing extension, or one longer than five characters including the dot, falls back to
        // ".jpg"; ".jpeg" is kept.
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 5) extension = ".jpg";
        // Person and season files add the first 16 hex characters of the SHA-256 of the remote
        // path, so a new remote image gets a new file name. Other kinds are keyed only by kind and
        // identifier.
        var contentKey = kind is "person" or "season"
            ? "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(imagePath)))[..16]
            : string.Empty;
        var variant = CacheProfileService.Current.KeepOriginalImages ? "w1280" : "w780";
        var destination = Path.Combine(_repository.ImagesDirectory, $"{kind}-{identifier}{contentKey}-{variant}{extension}");
        // With verifyExisting, an unreadable cached file is deleted and downloaded again instead
        // of returned.
        if (ValidCachedPortrait(destination)) {
            if (!verifyExisting || LibraryThumbnailStore.IsImageReadable(destination)) return destination;
            TryDelete(destination);
        }
        // The other size variant is checked so an existing copy can stand in for the preferred
        // one.
        var alternateVariant = variant == "w1280" ? "w780" : "w1280";
        var alternateDestination = Path.Combine(
            _repository.ImagesDirectory, $"{kind}-{identifier}{contentKey}-{alternateVariant}{extension}");
        var alternateAvailable = ValidCachedPortrait(alternateDestination) &&
            (!verifyExisting || LibraryThumbnailStore.IsImageReadable(alternateDestination));
        // When w780 is preferred, a cached w1280 is returned without downloading. When w1280 is
        // preferred, a w780 copy does not stop the download and only serves as the fallback at the
        // end.
        if (alternateAvailable && variant != "w1280") return alternateDestination;
        // The same non-null test of _targetedResponses sets both the error and the cancellation
        // propagation passed to the scheduler.
        var propagateImageErrors = _targetedResponses.Value is not null;
        // The task key is built from the destination path, so the scheduler receives one key per
        // target file.
        var downloaded = await BackgroundTaskScheduler.Shared.ScheduleAsync(
            "tmdb.image-download", BackgroundTaskScheduler.CurrentPriority, BackgroundResource.Network,
            _ => DownloadImageAsync(imagePath, destination, variant, kind, token, _, propagateImageErrors),
            "tmdb-image:" + destination, cancellationToken, propagateCancellation: _targetedResponses.Value is not null);
        // A downloaded file that cannot be read is deleted when verifyExisting is set, so the
        // caller falls back to the alternate copy or null.
        if (verifyExisting && downloaded is not null && !LibraryThumbnailStore.IsImageReadable(downloaded)) {
            TryDelete(downloaded);
            downloaded = null;
        }
        return downloaded ?? (alternateAvailable ? alternateDestination : null);
    }

    /// <summary>
    /// Returns the cleaned search title, an optional year, and season and episode numbers. Each
    /// source below only fills values still missing, except the relative path in series libraries,
    /// which overrides.
    /// </summary>
    private static ParsedFileName ParseFileName(MediaLibraryData library, string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var match = EpisodePattern().Match(name);
        int? season = null;
        int? episode = null;
        if (match.Success) {
            season = ParseLocalNumber(match.Groups["season"].Value);
            episode = ParseLocalNumber(match.Groups["episode"].Value);
        }
        var directories = GetParentDirectories(file, library.Folders);
        // A file's relative path is authoritative for episode numbering in
        // series libraries, overriding numbers parsed from the filename.
        if (IsSeriesLibrary(library.Type) && LocalEpisodeStructure.TryNumbers(file, out var relativeSeason, out var relativeEpisode))
        { season = relativeSeason; episode = relativeEpisode; }
        // A season missing from the name comes from the first parent directory that reads as a
        // season folder.
        if (!season.HasValue && directories.FirstOrDefault(directory => LocalEpisodeStructure.TrySeasonName(directory, out _)) is
            { } seasonFolder && LocalEpisodeStructure.TrySeasonName(seasonFolder, out var folderSeason))
            season = folderSeason;
        // A bare episode number in the name is trusted only once a season is known.
        if (!episode.HasValue && season.HasValue && LocalEpisodeStructure.TryEpisodeName(name, out var nameEpisode))
            episode = nameEpisode;

        // Text before the episode token becomes the title candidate; without a match, the whole
        // name is used.
        var query = match.Success ? name[..match.Index] : name;
        var showFolder = directories.FirstOrDefault(directory => !LocalEpisodeStructure.TrySeasonName(directory, out _));
        // In series libraries, the first non-season parent directory names the show, replacing
        // whatever the filename said.
        if (IsSeriesLibrary(library.Type) && !string.IsNullOrWhiteSpace(showFolder))
            query = showFolder;
        else if (season.HasValue || IsSeriesLibrary(library.Type)) {
            // Outside that case, the folder replaces the query only when the query is empty or
            // starts like an episode token.
            if (string.IsNullOrWhiteSpace(query) || LeadingEpisodePattern().IsMatch(query)) {
                if (string.IsNullOrWhiteSpace(showFolder)) {
                    // Without a usable folder, the longest library root containing the file
                    // supplies its own folder name. For example, root /media/Show gives the query
                    // "Show".
                    var libraryRoot = library.Folders
                        .Where(root => !string.IsNullOrWhiteSpace(root) &&
                            file.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(root => root.Length)
                        .FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(libraryRoot))
                        showFolder = Path.GetFileName(libraryRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }
                if (!string.IsNullOrWhiteSpace(showFolder)) query = showFolder;
            }
        }
        // The year is read from the raw query before NormalizeTitle runs.
        var yearMatch = YearPattern().Match(query);
        var year = yearMatch.Success ? ParsePositiveInt(yearMatch.Value) : null;
        var cleaned = NormalizeTitle(query);
        // When normalization leaves nothing, the full file name is normalized instead.
        if (string.IsNullOrWhiteSpace(cleaned)) cleaned = NormalizeTitle(name);
        return new(cleaned, year, season, episode);
    }

    private static string BuildSeriesCacheKey(string query, string scope)
    {
        var title = NormalizeTitle(query);
        // An empty scope yields the bare normalized title, so unscoped entries share one key per
        // title.
        if (string.IsNullOrWhiteSpace(scope)) return title;
        // Scopes are already canonical library folder paths. The delimiter is
        // invalid in filesystem paths, so title and scope cannot collide.
        return title + "|scope:" + scope;
    }

    /// <summary>
    /// Picks one template entry per non-blank scope, with scopes compared case-insensitively.
    /// Within a scope, entries are grouped by positive series id. The winning group has the most
    /// manual associations, then the highest association version, then the fewest entries whose
    /// version is zero or behind that group's maximum. Its first entry becomes the template.
    /// </summary>
    private static Dictionary<string, TmdbMediaMetadata> BuildAssociatedSeriesTemplatesByScope(
        IEnumerable<TmdbMediaMetadata> entries, MediaLibraryData library) =>
        entries
            .Select(entry => new { Entry = entry, Scope = GetSeriesAssociationScope(library, entry.FilePath) })
            .Where(item => !string.IsNullOrWhiteSpace(item.Scope))
            .GroupBy(item => item.Scope, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Scope = group.Key, Series = group
                .GroupBy(item => GetAssociatedSeriesId(item.Entry))
                .Where(cluster => cluster.Key > 0)
                .OrderByDescending(cluster => cluster.Count(item => item.Entry.IsManualAssociation))
                .ThenByDescending(cluster => cluster.Max(item => item.Entry.EpisodeAssociationVersion))
                .ThenBy(cluster => cluster.Count(item =>
                    item.Entry.EpisodeAssociationVersion == 0 || item.Entry.EpisodeAssociationVersion != cluster.Max(other => other.Entry.EpisodeAssociationVersion)))
                .Select(cluster => cluster.First().Entry)
                .FirstOrDefault() })
            .Where(item => item.Series is not null)
            .ToDictionary(item => item.Scope, item => item.Series!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses SeriesTmdbId when positive, otherwise the TmdbId of a "tv" entry. Anything else returns
    /// 0, which callers treat as unassociated.
    /// </summary>
    private static int GetAssociatedSeriesId(TmdbMediaMetadata metadata) =>
        metadata.SeriesTmdbId is { } seriesId and > 0
            ? seriesId
            : string.Equals(metadata.MediaType, "tv", StringComparison.OrdinalIgnoreCase) && metadata.TmdbId > 0
                ? metadata.TmdbId
                : 0;

    /// <summary>
    /// Makes the path absolute and strips trailing separators. A path that Path.GetFullPath rejects
    /// with ArgumentException is returned trimmed instead.
    /// </summary>
    private static string NormalizeFilePath(string path)
    {
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch (ArgumentException) { return path.Trim(); }
    }

    /// <summary>
    /// Roots are compared as given, so they must already be normalized. Adding a separator keeps
    /// "/media/Show2" from matching root "/media/Show".
    /// </summary>
    private static bool IsPathUnderAnyRoot(string path, IReadOnlyCollection<string> roots)
    {
        var fullPath = NormalizeFilePath(path);
        return roots.Any(root => string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static TmdbMediaMetadata RebindSeriesMetadataToCanonical(
        TmdbMediaMetadata current, TmdbMediaMetadata canonical, MediaLibraryData library, string scope)
    {
        // Rescan-parse the file's current season/episode shape, then rebind it
        // in memory to the selected show.
        var parsed = ParseFileName(library, current.FilePath);
        // Freshly parsed numbers win, and stored numbers fill only what parsing could not find.
        var season = parsed.Season ?? current.SeasonNumber;
        var episode = parsed.Episode ?? current.EpisodeNumber;
        // Both numbers must be present and non-negative, so season 0 still counts as
        // episode-shaped.
        var episodeShaped = season.HasValue && season.Value >= 0 && episode.HasValue && episode.Value >= 0;
        var canonicalSeriesId = GetAssociatedSeriesId(canonical);
        var currentSeriesId = GetAssociatedSeriesId(current);
        // The last argument is true only when the current entry already has cast members.
        var result = CloneCachedSeriesEpisode(
            canonical, current.FilePath,
            new ParsedFileName(parsed.Query, parsed.Year, season, episode),
            !(current.Cast is not { Count: > 0 }));
        result.AssociationScope = scope;
        result.SeriesTmdbId = canonicalSeriesId;
        result.MediaType = episodeShaped ? "episode" : "tv";
        // An episode keeps its own id only if it was already under the same series; otherwise the
        // id is cleared to 0. A series-level entry takes the canonical show's id.
        result.TmdbId = episodeShaped ? currentSeriesId == canonicalSeriesId && current.TmdbId > 0 ? current.TmdbId : 0 : canonical.TmdbId;
        result.SeasonNumber = season;
        result.EpisodeNumber = episode;
        result.MatchedQuery = string.IsNullOrWhiteSpace(current.MatchedQuery) ? canonical.MatchedQuery : current.MatchedQuery;

        // Human corrections are sticky across a rebind. Preserve the edited
        // titles, overviews and artwork exactly.
        var edited = current.UserEditedFields;
        if (edited.HasFlag(TmdbMediaEditedFields.DisplayTitle) && !string.IsNullOrWhiteSpace(current.DisplayTitle)) result.DisplayTitle = current.DisplayTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.SortTitle) && !string.IsNullOrWhiteSpace(current.SortTitle)) result.SortTitle = current.SortTitle;
        if (edited.HasFlag(TmdbMediaEditedFields.Overview) && !string.IsNullOrWhiteSpace(current.Overview)) result.Overview = current.Overview;
        if (edited.HasFlag(TmdbMediaEditedFields.SeriesOverview) && !string.IsNullOrWhiteSpace(current.SeriesOverview)) {
            result.SeriesOverview = current.SeriesOverview;
            result.SeriesOverviewLoaded = current.SeriesOverviewLoaded;
            // For a series-level entry, an edited series overview also becomes the displayed
            // overview.
            if (!episodeShaped) result.Overview = current.SeriesOverview;
        }
        if (edited.HasFlag(TmdbMediaEditedFields.Poster) && !string.IsNullOrWhiteSpace(current.PosterLocalPath)) result.PosterLocalPath = current.PosterLocalPath;
        if (edited.HasFlag(TmdbMediaEditedFields.Backdrop) && !string.IsNullOrWhiteSpace(current.BackdropLocalPath)) result.BackdropLocalPath = current.BackdropLocalPath;

        // Preserve fully loaded episode provenance only when both the embedded
        // and rescan-parsed season/episode coordinates confirm this same file.
        if (episodeShaped && currentSeriesId == canonicalSeriesId &&
            current.SeasonNumber == season && current.EpisodeNumber == episode) {
            result.EpisodeAssociationVersion = current.EpisodeAssociationVersion;
            result.EpisodeAirDate = current.EpisodeAirDate;
            result.EpisodeStillLocalPath = current.EpisodeStillLocalPath;
            result.EpisodeStillResolved = current.EpisodeStillResolved;
            if (!string.IsNullOrWhiteSpace(current.SecondaryText)) result.SecondaryText = current.SecondaryText;
            if (!string.IsNullOrWhiteSpace(current.Overview)) result.Overview = current.Overview;
            // Runtime is copied only when the clone left it empty.
            result.RuntimeMinutes ??= current.RuntimeMinutes;
        }

        // A manual association on either side survives, and edited-field flags from both entries
        // are combined.
        result.IsManualAssociation = canonical.IsManualAssociation || current.IsManualAssociation;
        result.UserEditedFields = canonical.UserEditedFields | edited;
        result.MatchedUtc = DateTime.UtcNow;
        return result;
    }

    // Moves and renames use the destination library's folder model; the
    // previous scope and query hints are not carried over.
    internal static void BindPortableAssociationToDestination(MediaLibraryData library, TmdbMediaMetadata metadata)
    {
        // Only the query and scope are recomputed. Movies get an empty scope and all other media
        // types get the destination folder scope.
        metadata.MatchedQuery = ParseFileName(library, metadata.FilePath).Query;
        metadata.AssociationScope = metadata.MediaType == "movie"
            ? string.Empty
            : GetSeriesAssociationScope(library, metadata.FilePath);
    }
}
