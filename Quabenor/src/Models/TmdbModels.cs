using System.Text.Json.Serialization;

namespace FusePlayer.Models;

/// <summary>
/// Fields of a media record the user has edited by hand; a synchronization never overwrites them.
/// Title and Synopsis name the same fields as DisplayTitle and Overview, and Artwork covers both
/// images.
/// </summary>
[Flags]
public enum TmdbMediaEditedFields
{
    None = 0,
    DisplayTitle = 1,
    SortTitle = 2,
    Overview = 4,
    SeriesOverview = 8,
    Poster = 16,
    Backdrop = 32,
    ReleaseYear = 64,
    ContentRating = 128,
    Title = DisplayTitle,
    Synopsis = Overview,
    PosterLocalPath = Poster,
    BackdropLocalPath = Backdrop,
    Artwork = Poster | Backdrop
}

public sealed class TmdbCastMemberMetadata
{
    public int TmdbId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Character { get; set; } = string.Empty;
    public string? ProfileLocalPath { get; set; }
}

/// <summary>
/// Bits of TmdbPersonMetadata.CachedDetailFlags: which person details are already cached.
/// </summary>
public static class PersonDetailFlags
{
    public const int None = 0;
    public const int Bio = 1;
    public const int Credits = 2;
}

public sealed class TmdbPersonMetadata
{
    public int DataVersion { get; set; }
    public Dictionary<string, SourceDataEvidence> SourceData { get; set; } = new();
    public int CachedDetailFlags { get; set; }
    public bool? HasCachedBiography { get; set; }
    public bool? HasCachedFilmography { get; set; }
    public int TmdbId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string StageName { get; set; } = string.Empty;
    public List<string> AlsoKnownAs { get; set; } = [];
    public string Biography { get; set; } = string.Empty;
    public string BiographyLanguage { get; set; } = string.Empty;
    public string KnownForDepartment { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public string Birthday { get; set; } = string.Empty;
    public string PlaceOfBirth { get; set; } = string.Empty;
    public string? ProfilePath { get; set; }
    public string? ProfileLocalPath { get; set; }
    public string Instagram { get; set; } = string.Empty;
    public string Facebook { get; set; } = string.Empty;
    public string Twitter { get; set; } = string.Empty;
    public string TikTok { get; set; } = string.Empty;
    public string YouTube { get; set; } = string.Empty;
    public List<TmdbKnownForMetadata> KnownFor { get; set; } = [];
    public List<TmdbPersonCreditMetadata> Credits { get; set; } = [];
}

public sealed class TmdbKnownForMetadata
{
    public int TmdbId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? MediaType { get; set; }
    public string Department { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public string? PosterLocalPath { get; set; }
}

public sealed class TmdbPersonCreditMetadata
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
    public List<TmdbPersonCreditRoleMetadata> Roles { get; set; } = [];
}

public sealed class TmdbPersonCreditRoleMetadata
{
    public string Department { get; set; } = string.Empty;
    public string Job { get; set; } = string.Empty;
    public string Character { get; set; } = string.Empty;
    public int? EpisodeCount { get; set; }
}

public sealed class TmdbRelatedMediaMetadata
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Year { get; set; } = string.Empty;
    public double Popularity { get; set; }
    public string? PosterLocalPath { get; set; }
}

/// <summary>
/// A file the synchronization could not associate. The stable key names the library, the file and
/// the kind of problem, so the same problem found again replaces the stored one.
/// </summary>
public sealed class TmdbSynchronizationProblem
{
    public string LibraryName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string MediaTitle { get; set; } = string.Empty;
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string ProblemType { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public DateTime DetectedUtc { get; set; }

    [JsonIgnore]
    public string StableKey => string.Join('|', LibraryName, FilePath, ProblemType).ToLowerInvariant();
}

/// <summary>
/// Counts of one synchronization run, in the order the callers build it: newly matched, already
/// up to date, without a match, skipped, failed, inspected, new files and modified.
/// </summary>
public sealed record TmdbSynchronizationReport(
    int Matched,
    int Cached,
    int Unmatched,
    int Skipped,
    int Failed,
    int Inspected,
    int? NewFiles,
    int Modified,
    IReadOnlyList<TmdbSynchronizationProblem>? Problems);

public enum TmdbMovieRuntimeSource
{
    Unavailable,
    Network,
    VerifiedCache
}

/// <summary>
/// A film's runtime as TMDB gives it. Minutes is null when the source gave none or no positive
/// value.
/// </summary>
public sealed record TmdbMovieRuntime(int MovieId, int? RawMinutes, TmdbMovieRuntimeSource Source)
{
    public int? Minutes => Source != TmdbMovieRuntimeSource.Unavailable && RawMinutes is > 0 ? RawMinutes : null;
}

public sealed class TmdbMediaSearchResult
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string OriginalTitle { get; set; } = string.Empty;
    public string Overview { get; set; } = string.Empty;
    public int? Year { get; set; }
    public double Popularity { get; set; }
    public string? PosterPath { get; set; }
    public string? PosterUrl { get; set; }
    public string TypeLabel { get; set; } = string.Empty;
    public List<int> GenreIds { get; set; } = [];
    public int? RuntimeMinutes { get; set; }
    public string MatchExplanation { get; set; } = string.Empty;
    internal FusePlayer.Services.MovieAssociationMatchingService.Evidence? MovieMatchEvidence { get; set; }
    public TmdbMovieRuntime? TmdbCandidateRuntime { get; private set; }

    /// <summary>
    /// Takes a film runtime fetched for this result. A runtime for another film is refused; the
    /// result says whether anything changed.
    /// </summary>
    public bool SetTmdbCandidateRuntime(TmdbMovieRuntime runtime)
    {
        if (runtime is null || runtime.MovieId != TmdbId || runtime == TmdbCandidateRuntime) return false;
        TmdbCandidateRuntime = runtime;
        RuntimeMinutes = runtime.Minutes;
        return true;
    }
}

public sealed class TmdbArtworkOption
{
    public string RemotePath { get; set; } = string.Empty;
    public bool IsBackdrop { get; set; }
}

/// <summary>A gallery image on disk, with whether it came from the cache and how long each step took.</summary>
public sealed record ArtworkChoiceFile(string Path, bool CacheHit, double LookupMs, double DownloadMs);

/// <summary>The worker's --edit-seasons request: the seasons of one series to store.</summary>
public sealed class TmdbSeasonEditRequest
{
    public int SeriesTmdbId { get; set; }
    public string Language { get; set; } = string.Empty;
    public List<TmdbSeriesSeasonMetadata> Seasons { get; set; } = [];
}

/// <summary>The legacy metadata file: every cached record in one JSON list.</summary>
public sealed class TmdbMetadataCache
{
    public List<TmdbMediaMetadata> Entries { get; set; } = [];
}
