/*
 * Works out which series a local file belongs to, checks whether cached metadata still fits a
 * file, and scores search results by title and year. It also builds overview, genre, crew and
 * content-rating text from fetched metadata. GetSeriesAssociationScope produces a path-based scope
 * string that IsCachedMetadataCompatibleWithFile compares with the scope stored in cached
 * metadata. That check then compares season, episode and title. Title comparison throughout runs
 * through NormalizeTitle and ScoreNameMatch, which PickBestResult also uses via ScoreResult. Movie
 * and TV rating shapes are converted to a common country-and-ratings form before one shared
 * resolver chooses a rating.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    /// <summary>
    /// Walks up from the file's folder toward a library root to find the series folder. A
    /// season-named folder hands over to its parent, and a folder directly under a root is taken as
    /// the series itself. For example, with root D:\TV and the file D:\TV\Show\Extras\a.mkv, the
    /// loop stops at Extras because its parent is the root. The scope is then "d:\tv\show\extras".
    /// Non-series libraries and path errors yield an empty scope.
    /// </summary>
    private static string GetSeriesAssociationScope(MediaLibraryData library, string file)
    {
        if (!IsSeriesLibrary(library.Type)) return string.Empty;

        try
        {
            string fullFile = Path.GetFullPath(file);
            DirectoryInfo? directory = Directory.GetParent(fullFile);
            // Roots are made absolute and stripped of trailing separators so they compare equal to
            // DirectoryInfo.FullName trimmed the same way. Folders that fail GetFullPath become
            // empty and are dropped.
            string[] libraryRoots = (library.Folders ?? [])
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Select(folder =>
                {
                    try
                    {
                        return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    catch (ArgumentException)
                    {
                        return string.Empty;
                    }
                })
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .ToArray();

            // If the file sits under no root and no season folder is met, the walk climbs past the
            // drive root to null, and the method returns empty.
            while (directory is not null
                && !libraryRoots.Any(root => string.Equals(root, directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            {
                if (LocalEpisodeStructure.TrySeasonName(directory.Name, out _))
                {
                    directory = directory.Parent; // The containing folder is the series folder.
                    break;
                }

                // Stopping here keeps the folder just below the root as the series folder, instead
                // of climbing onto the root itself.
                if (directory.Parent is not null
                    && libraryRoots.Any(root => string.Equals(
                        root,
                        directory.Parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase)))
                {
                    break;
                }

                directory = directory.Parent;
            }

            if (directory is not null)
            {
                string currentPath = directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Reaching a non-root folder means a series folder was found. The loop exits on a
                // root only when the file lies directly in that root.
                if (!libraryRoots.Any(root => string.Equals(root, currentPath, StringComparison.OrdinalIgnoreCase)))
                    return NormalizePathScope(currentPath);

                // A flat library has no extra parent folder, but the title stated before S/E
                // identifies the flat series and separates it from others in the shared root.
                Match flatTitle = Regex.Match(
                    Path.GetFileNameWithoutExtension(fullFile),
                    @"^(?<title>.+?)\s*[-._ ]*\bS\d{1,3}E\d{1,4}\b",
                    RegexOptions.IgnoreCase);

                // For "Show.Name.S01E02.mkv" the lazy title group captures "Show.Name", which
                // NormalizeTitle turns into "Show Name". The resulting scope is "d:\tv|flat:show
                // name".
                if (flatTitle.Success)
                {
                    string normalized = NormalizeTitle(flatTitle.Groups["title"].Value);
                    if (!string.IsNullOrWhiteSpace(normalized))
                        return NormalizePathScope(currentPath) + "|flat:" + normalized.ToLowerInvariant();
                }

                // Without an S/E marker, or with an empty title, every such flat file in this root
                // shares the bare root scope.
                return NormalizePathScope(currentPath);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Scopes compare as plain strings, so they are lower-cased, use the primary separator and lose
    /// any trailing separator. An invalid path keeps only trimming and lower-casing.
    /// </summary>
    private static string NormalizePathScope(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return path.Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Non-series libraries always pass. For series, cached metadata must survive three checks in
    /// order: same association scope, same season and episode, and a title score of at least 65.
    /// </summary>
    private static bool IsCachedMetadataCompatibleWithFile(MediaLibraryData library, string file, TmdbMediaMetadata metadata)
    {
        if (!IsSeriesLibrary(library.Type)) return true;

        if (!string.IsNullOrWhiteSpace(metadata.AssociationScope))
        {
            string scope = GetSeriesAssociationScope(library, file);
            // An empty stored scope or an empty computed scope skips this check rather than
            // rejecting.
            if (!string.IsNullOrWhiteSpace(scope)
                && !string.Equals(metadata.AssociationScope, scope, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        ParsedFileName parsed = ParseFileName(library, file);
        // This runs only when both numbers parsed as non-negative. Entries whose
        // EpisodeAssociationVersion is below 1 are rejected even if the numbers agree.
        if (parsed.Season is >= 0 && parsed.Episode is >= 0)
        {
            if (metadata.SeasonNumber != parsed.Season
                || metadata.EpisodeNumber != parsed.Episode
                || metadata.EpisodeAssociationVersion < 1)
            {
                return false;
            }
        }

        string parsedTitle = NormalizeTitle(parsed.Query);
        if (string.IsNullOrWhiteSpace(parsedTitle)) return true;

        // Text from " — S" onward is cut, so "Show — S01E02" compares as "Show". Requiring
        // separator > 0 keeps a title that starts with the marker from becoming empty.
        string cachedTitle = string.IsNullOrWhiteSpace(metadata.MatchedQuery) ? metadata.DisplayTitle ?? string.Empty : metadata.MatchedQuery;
        int separator = cachedTitle.IndexOf(" — S", StringComparison.OrdinalIgnoreCase);
        if (separator > 0) cachedTitle = cachedTitle[..separator];
        string normalizedCachedTitle = NormalizeTitle(cachedTitle);
        if (string.IsNullOrWhiteSpace(normalizedCachedTitle)) return true;

        // 65 is the lowest non-zero score ScoreNameMatch returns, so plain containment in either
        // direction is enough.
        return ScoreNameMatch(normalizedCachedTitle, parsedTitle) >= 65;
    }

    /// <summary>
    /// Collects folder names from the nearest parent upward, stopping before the first root. If no
    /// root matches, the list runs all the way to the drive root.
    /// </summary>
    private static IReadOnlyList<string> GetParentDirectories(string file, IReadOnlyList<string> roots)
    {
        List<string> results = [];
        var directory = Directory.GetParent(file);
        while (directory is not null)
        {
            if (roots.Any(root => string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), directory.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
                break;
            results.Add(directory.Name);
            directory = directory.Parent;
        }
        return results;
    }

    /// <summary>
    /// Tag and year removal runs before dots and underscores become spaces, and dashes are trimmed
    /// last. For example, "My.Show_Name" becomes "My Show Name".
    /// </summary>
    private static string NormalizeTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return string.Empty;

        string normalized = BracketTagPattern().Replace(title, " ");
        normalized = TechnicalTagPattern().Replace(normalized, " ");
        normalized = LeadingOrderPattern().Replace(normalized, string.Empty);
        normalized = YearPattern().Replace(normalized, " ");
        normalized = Regex.Replace(normalized, @"[._]+", " ");
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim(' ', '-', '–', '—');
        return normalized;
    }

    /// <summary>
    /// The comparison is trimmed and case-insensitive, so " TV " counts as a series library.
    /// </summary>
    private static bool IsSeriesLibrary(string? type)
    {
        string normalized = type?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "tv" or "television" or "series" or "anime" or "other-series";
    }

    /// <summary>
    /// Accepts both movie and series type names; "anime" appears in both this list and the series
    /// list.
    /// </summary>
    private static bool SupportsMetadata(string? type)
    {
        string normalized = type?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "movie" or "films" or "anime" or "film" or "animated-movie" or "documentary" or "tv" or "television" or "series" or "other-series";
    }

    /// <summary>
    /// Returns the current overview when it has text. Otherwise it tries the original language and
    /// then English, skipping any that shares the primary language's base code and any duplicates.
    /// For example, with primary "fr-FR" and original "fr", only English is loaded.
    /// </summary>
    private static async Task<string> ResolveOverviewFallbackAsync(
        string? currentOverview,
        string primaryLanguage,
        string? originalLanguage,
        Func<string, Task<string?>> loadOverview,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(currentOverview)) return currentOverview.Trim();

        string primary = ResolveLanguage(primaryLanguage);
        IEnumerable<string> candidates = new[] { originalLanguage, EnglishLanguage }
            .Where(language => !string.IsNullOrWhiteSpace(language))
            .Select(language => language!.Trim())
            .Where(language => !SameLanguage(language, primary))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (string candidate in candidates)
        {
            // Cancellation is checked before each load, so a cancelled token stops the loop before
            // the next request.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string? overview = await loadOverview(candidate);
                if (!string.IsNullOrWhiteSpace(overview)) return overview.Trim();
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or TaskCanceledException)
            {
                // HTTP, JSON and IO failures move on to the next language. When cancellation has
                // been requested, the exception is rethrown instead.
                if (cancellationToken.IsCancellationRequested) throw;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Compares only the part before the first '-' or '_', so "en-US" and "en_GB" both reduce to
    /// "en" and match.
    /// </summary>
    private static bool SameLanguage(string first, string second)
        => string.Equals(first.Split('-', 2)[0].Split('_', 2)[0], second.Split('-', 2)[0].Split('_', 2)[0], StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank value or "system" follows the UI culture: "fr-FR" for any French culture, otherwise
    /// EnglishLanguage. Any other value is returned untrimmed.
    /// </summary>
    internal static string ResolveLanguage(string? libraryLanguage)
    {
        if (string.IsNullOrWhiteSpace(libraryLanguage)
            || string.Equals(libraryLanguage, "system", StringComparison.OrdinalIgnoreCase))
        {
            return System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("fr", StringComparison.OrdinalIgnoreCase)
                ? "fr-FR"
                : EnglishLanguage;
        }

        return libraryLanguage;
    }

    /// <summary>
    /// Ties on score go to the higher popularity and then the lower id, so the same input always
    /// picks the same result. A null or empty input yields null.
    /// </summary>
    private static TmdbSearchResult? PickBestResult(IEnumerable<TmdbSearchResult>? results, string query, int? year)
    {
        if (results is null) return null;
        return results
            .Select(result => new { Result = result, Score = ScoreResult(result, query, year) })
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.Result.Popularity)
            .ThenBy(item => item.Result.Id)
            .FirstOrDefault()?.Result;
    }

    /// <summary>
    /// Takes the best name score across title, name and both original names, then adds 25 when the
    /// release or first-air year matches. For example, query "Dune" with year 2021 against title
    /// "Dune" released "2021-09-15" scores 100 + 25 = 125. With no names at all the base score is
    /// 0.
    /// </summary>
    private static int ScoreResult(TmdbSearchResult result, string query, int? year)
    {
        string normalizedQuery = NormalizeTitle(query);
        var names = new[] { result.Title, result.Name, result.OriginalTitle, result.OriginalName }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Select(NormalizeTitle).ToArray();
        int best = names.DefaultIfEmpty(string.Empty).Max(name => ScoreNameMatch(name, normalizedQuery));
        if (year is not null)
        {
            int? candidateYear = GetYear(FirstNonEmpty(result.ReleaseDate, result.FirstAirDate));
            if (candidateYear == year) best += 25;
        }
        return best;
    }

    /// <summary>
    /// Scores 100 for equal titles, 80 when the query appears in the name bounded by non-letters
    /// and non-digits, 65 for any containment either way, and 0 otherwise. For example, "The
    /// Office" against "Office" scores 80, while "Officers" against "Office" scores only 65.
    /// </summary>
    private static int ScoreNameMatch(string name, string query)
    {
        string a = NormalizeTitle(name);
        string b = NormalizeTitle(query);
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return 100;
        string boundedQuery = $"(?<![\\p{{L}}\\p{{N}}]){Regex.Escape(b)}(?![\\p{{L}}\\p{{N}}])";
        if (Regex.IsMatch(a, boundedQuery, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return 80;
        return a.Contains(b, StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase) ? 65 : 0;
    }

    /// <summary>
    /// Parsing follows the current culture's date rules, and unparsable or missing text yields
    /// null.
    /// </summary>
    private static int? GetYear(string? value)
    {
        return DateTime.TryParse(value, out DateTime date) ? date.Year : null;
    }

    /// <summary>
    /// Zero is accepted here, unlike in ParsePositiveInt.
    /// </summary>
    private static int? ParseLocalNumber(string? value)
    {
        return int.TryParse(value, out int number) && number >= 0 ? number : null;
    }

    private static int? ParsePositiveInt(string? value)
    {
        return int.TryParse(value, out int number) && number > 0 ? number : null;
    }

    /// <summary>
    /// The first value with non-whitespace text is returned trimmed, or empty if none has any.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Keeps the first three non-blank genre names in their given order, joined by commas. A null
    /// list gives an empty string.
    /// </summary>
    private static string BuildGenres(IEnumerable<TmdbGenre>? genres)
    {
        return string.Join(", ", genres?.Select(genre => genre.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()).Take(3) ?? []);
    }

    /// <summary>
    /// Job names match case-insensitively. People listed under several matching jobs appear once,
    /// sorted in natural order.
    /// </summary>
    private static string BuildCrewNames(TmdbCredits? credits, params string[] jobs)
    {
        IEnumerable<string> names = (credits?.Crew ?? [])
            .Where(member => !string.IsNullOrWhiteSpace(member.Name)
                && jobs.Any(job => string.Equals(job, member.Job, StringComparison.OrdinalIgnoreCase)))
            .Select(member => member.Name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, NaturalTextComparer.Instance);
        return string.Join(", ", names);
    }

    private static string BuildNames<T>(IEnumerable<T>? values) where T : TmdbNamedValue
    {
        IEnumerable<string> names = (values ?? [])
            .Select(value => value.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, NaturalTextComparer.Instance);
        return string.Join(", ", names);
    }

    /// <summary>
    /// Each country's release-date certifications become that country's rating list, in their given
    /// order.
    /// </summary>
    private static string ResolveMovieContentRating(TmdbMovieReleaseDates? releaseDates, string language, string? certificationCountry = null)
    {
        return ResolveContentRating(releaseDates?.Results?.Select(region => new TmdbRatingRegion
        {
            CountryCode = region.CountryCode,
            Ratings = region.ReleaseDates?.Select(date => date.Certification) ?? Array.Empty<string>()
        }), language, certificationCountry);
    }

    private static Dictionary<string, string> BuildMovieCertificationRatings(TmdbMovieReleaseDates? releaseDates)
    {
        return BuildCertificationRatings(releaseDates?.Results?.Select(region => (
            region.CountryCode,
            region.ReleaseDates?.Select(date => date.Certification))));
    }

    private static string ResolveTvContentRating(TmdbContentRatings? contentRatings, string language, string? certificationCountry = null)
    {
        return ResolveContentRating(contentRatings?.Results?.Select(region => new TmdbRatingRegion
        {
            CountryCode = region.CountryCode,
            Ratings = new[] { region.Rating }
        }), language, certificationCountry);
    }

    private static Dictionary<string, string> BuildTvCertificationRatings(TmdbContentRatings? contentRatings)
    {
        return BuildCertificationRatings(contentRatings?.Results?.Select(region => (
            region.CountryCode,
            (IEnumerable<string?>?)new[] { region.Rating })));
    }

    /// <summary>
    /// Country codes are upper-cased for the keys. Each country takes its first non-blank rating,
    /// and when a country repeats, the first region that supplied a rating wins.
    /// </summary>
    private static Dictionary<string, string> BuildCertificationRatings(IEnumerable<(string? CountryCode, IEnumerable<string?>? Ratings)>? regions)
    {
        var ratings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var region in regions ?? Array.Empty<(string? CountryCode, IEnumerable<string?>? Ratings)>())
        {
            string? country = region.CountryCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(country)) continue;
            string? rating = region.Ratings?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
            if (!string.IsNullOrWhiteSpace(rating) && !ratings.ContainsKey(country)) ratings[country] = rating;
        }
        return ratings;
    }

    /// <summary>
    /// Tries the chosen country first, then the language fallbacks without that country. For
    /// example, language "fr-CA" with country "us" tries US, CA, FR. If none of these has a rating,
    /// it takes any region's first rating, else empty.
    /// </summary>
    private static string ResolveContentRating(IEnumerable<TmdbRatingRegion>? regions, string language, string? certificationCountry = null)
    {
        List<TmdbRatingRegion> available = (regions ?? []).Where(region => !string.IsNullOrWhiteSpace(region.CountryCode)).ToList();
        string[] fallbackCountries = language.StartsWith("fr", StringComparison.OrdinalIgnoreCase) ? ["CA", "FR", "US"] : ["US", "CA", "GB"];
        string? selectedCountry = certificationCountry?.Trim().ToUpperInvariant();
        string[] preferredCountries = string.IsNullOrWhiteSpace(selectedCountry)
            ? fallbackCountries
            : [selectedCountry, .. fallbackCountries.Where(country => !string.Equals(country, selectedCountry, StringComparison.OrdinalIgnoreCase))];
        for (int countryIndex = 0; countryIndex < preferredCountries.Length; countryIndex++)
        {
            string country = preferredCountries[countryIndex];
            string? rating = available.Where(region => string.Equals(region.CountryCode, country, StringComparison.OrdinalIgnoreCase)).SelectMany(region => region.Ratings).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (!string.IsNullOrWhiteSpace(rating)) return rating.Trim();
        }
        return available.SelectMany(region => region.Ratings).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Zero or negative ratings become null, and others are rounded to one decimal, so 7.46 becomes
    /// 7.5.
    /// </summary>
    private static double? NormalizeRating(double rating)
    {
        return rating > 0 ? Math.Round(rating, 1) : null;
    }

    /// <summary>
    /// Deletion failures of any kind are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // A stale metadata asset is safe to leave behind.
        }
    }

    /// <summary>
    /// Matches forms like "S01E02", "S1.E02" or "1x02", with up to two season digits and three
    /// episode digits.
    /// </summary>
    [GeneratedRegex(@"(?ix)(?:\bS(?<season>\d{1,2})[ ._-]*E(?<episode>\d{1,3})\b|\b(?<season>\d{1,2})x(?<episode>\d{1,3})\b)")]
    private static partial Regex EpisodePattern();

    /// <summary>
    /// Matches "Season 2", "Saison 3" or a bare "S4". The closing word boundary stops "S01E02" from
    /// matching here.
    /// </summary>
    [GeneratedRegex(@"(?ix)\b(?:season|saison|s)\s*(?<season>\d{1,2})\b")]
    private static partial Regex SeasonPattern();

    /// <summary>
    /// Reads a leading episode number such as "Episode 12 - Title" or "07. Title", with up to three
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:E(?:pisode)?\s*)?(?<episode>\d{1,3})(?:\s*[-._])?", RegexOptions.IgnoreCase)]
    private static partial Regex LeadingEpisodePattern();
}
