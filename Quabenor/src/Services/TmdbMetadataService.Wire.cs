using System.Text.Json.Serialization;

namespace FusePlayer.Services;

/// <summary>
/// The TMDB responses as the client reads them. JSON names are the snake_case of the property
/// names (PosterPath is poster_path); only ISO codes need an explicit name.
/// </summary>
public sealed partial class TmdbMetadataService
{
    /// <summary>A response whose HTTP ETag header is kept with it.</summary>
    private interface ITmdbTaggedResponse
    {
        string? ETag { get; set; }
    }

    internal sealed class TmdbSearchResponse
    {
        public List<TmdbSearchResult> Results { get; set; } = [];
    }

    internal sealed class TmdbSearchResult
    {
        public int Id { get; set; }
        public string? MediaType { get; set; }
        public string? Title { get; set; }
        public string? Name { get; set; }
        public string? OriginalTitle { get; set; }
        public string? OriginalName { get; set; }
        public string? Overview { get; set; }
        public string? ReleaseDate { get; set; }
        public string? FirstAirDate { get; set; }
        public double Popularity { get; set; }
        public string? PosterPath { get; set; }
        public List<int> GenreIds { get; set; } = [];

        /// <summary>The 1-based rank in the search page it came from; not part of the JSON.</summary>
        [JsonIgnore]
        public int? Position { get; set; }
    }

    internal sealed class TmdbImagesResponse
    {
        public List<TmdbImageEntry> Posters { get; set; } = [];
        public List<TmdbImageEntry> Backdrops { get; set; } = [];
    }

    internal sealed class TmdbImageEntry
    {
        public string? FilePath { get; set; }

        [JsonPropertyName("iso_639_1")]
        public string? Iso6391 { get; set; }
    }

    internal sealed class TmdbGenre : TmdbNamedValue
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>A production country or company: only its name is read.</summary>
    internal sealed class TmdbNamedEntry : TmdbNamedValue
    {
        public string Name { get; set; } = string.Empty;
    }

    internal sealed class TmdbCollectionReference
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    internal sealed class TmdbCredits
    {
        public List<TmdbCastEntry> Cast { get; set; } = [];
        public List<TmdbCrewEntry> Crew { get; set; } = [];
    }

    internal sealed class TmdbCastEntry
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Character { get; set; }
        public string? ProfilePath { get; set; }
    }

    internal sealed class TmdbCrewEntry
    {
        public string? Name { get; set; }
        public string? Job { get; set; }
    }

    internal sealed class TmdbAggregateCredits
    {
        public List<TmdbAggregateCastEntry> Cast { get; set; } = [];
    }

    internal sealed class TmdbAggregateCastEntry
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? ProfilePath { get; set; }
        public List<TmdbAggregateRole> Roles { get; set; } = [];
    }

    internal sealed class TmdbAggregateRole
    {
        public string? Character { get; set; }
    }

    internal sealed class TmdbVideos
    {
        public List<TmdbVideo> Results { get; set; } = [];
    }

    internal sealed class TmdbVideo
    {
        public string? Key { get; set; }
        public string? Site { get; set; }
        public string? Type { get; set; }
        public bool Official { get; set; }
    }

    internal sealed class TmdbMovieReleaseDates
    {
        public List<TmdbMovieReleaseDateRegion> Results { get; set; } = [];
    }

    internal sealed class TmdbMovieReleaseDateRegion
    {
        [JsonPropertyName("iso_3166_1")]
        public string? CountryCode { get; set; }

        public List<TmdbMovieReleaseDate> ReleaseDates { get; set; } = [];
    }

    internal sealed class TmdbMovieReleaseDate
    {
        public string Certification { get; set; } = string.Empty;
    }

    internal sealed class TmdbContentRatings
    {
        public List<TmdbContentRating> Results { get; set; } = [];
    }

    internal sealed class TmdbContentRating
    {
        [JsonPropertyName("iso_3166_1")]
        public string? CountryCode { get; set; }

        public string? Rating { get; set; }
    }

    /// <summary>Certifications of one country, built from either kind of rating list.</summary>
    internal sealed class TmdbRatingRegion
    {
        public string? CountryCode { get; set; }
        public IEnumerable<string?> Ratings { get; set; } = [];
    }

    internal sealed class TmdbMovieDetail
    {
        public int Id { get; set; }
        public string? Title { get; set; }
        public string OriginalTitle { get; set; } = string.Empty;
        public string? Overview { get; set; }
        public string? OriginalLanguage { get; set; }
        public string? ReleaseDate { get; set; }

        /// <summary>TMDB sends null for an unknown runtime; Runtime reads that as 0.</summary>
        [JsonPropertyName("runtime")]
        public int? RawRuntime { get; set; }

        [JsonIgnore]
        public int Runtime => RawRuntime ?? 0;

        public long Budget { get; set; }
        public long Revenue { get; set; }
        public double VoteAverage { get; set; }
        public List<TmdbGenre> Genres { get; set; } = [];
        public List<TmdbNamedEntry> ProductionCountries { get; set; } = [];
        public List<TmdbNamedEntry> ProductionCompanies { get; set; } = [];
        public string? PosterPath { get; set; }
        public string? BackdropPath { get; set; }
        public TmdbCollectionReference? BelongsToCollection { get; set; }
        public TmdbCredits? Credits { get; set; }
        public TmdbVideos? Videos { get; set; }
        public TmdbMovieReleaseDates? ReleaseDates { get; set; }
        public TmdbMovieAlternativeTitles? AlternativeTitles { get; set; }
        public TmdbMovieTranslations? Translations { get; set; }
    }

    internal sealed class TmdbSeasonSummary
    {
        public int Id { get; set; }
        public int SeasonNumber { get; set; }
        public string? Name { get; set; }
        public string Overview { get; set; } = string.Empty;
        public string AirDate { get; set; } = string.Empty;
        public int EpisodeCount { get; set; }
        public string? PosterPath { get; set; }
    }

    internal sealed class TmdbTvDetail : ITmdbTaggedResponse
    {
        private List<TmdbSeasonSummary> _seasons = [];

        public int Id { get; set; }
        public string? Name { get; set; }
        public string? OriginalName { get; set; }
        public string? Overview { get; set; }
        public string? OriginalLanguage { get; set; }
        public string? FirstAirDate { get; set; }
        public string? Status { get; set; }
        public int NumberOfSeasons { get; set; }
        public int NumberOfEpisodes { get; set; }
        public List<int> EpisodeRunTime { get; set; } = [];
        public double VoteAverage { get; set; }
        public string? PosterPath { get; set; }
        public string? BackdropPath { get; set; }
        public List<TmdbGenre> Genres { get; set; } = [];
        public List<TmdbNamedEntry> ProductionCountries { get; set; } = [];
        public List<TmdbNamedEntry> ProductionCompanies { get; set; } = [];
        public TmdbCredits? Credits { get; set; }
        public TmdbAggregateCredits? AggregateCredits { get; set; }
        public TmdbVideos? Videos { get; set; }
        public TmdbContentRatings? ContentRatings { get; set; }

        /// <summary>SeasonsProvided tells an absent season list from an empty one.</summary>
        public List<TmdbSeasonSummary> Seasons
        {
            get => _seasons;
            set { _seasons = value ?? []; SeasonsProvided = value is not null; }
        }

        [JsonIgnore] public bool SeasonsProvided { get; private set; }
        [JsonIgnore] public string? ETag { get; set; }
        [JsonIgnore] public string AirDate => FirstAirDate ?? string.Empty;
        [JsonIgnore] public string? StillPath => BackdropPath;
        [JsonIgnore] public bool HasContentRating => ContentRatings?.Results.Any(item => !string.IsNullOrWhiteSpace(item.Rating)) == true;

        /// <summary>The season list as the source gave it, one "number:episodes:date" per season.</summary>
        [JsonIgnore]
        public string CollectionFactSnapshots => string.Join(';', Seasons.Where(item => item is not null)
            .Select(item => $"{item.SeasonNumber}:{item.EpisodeCount}:{item.AirDate}"));

        /// <summary>The content ratings, one "COUNTRY=rating" per country, sorted.</summary>
        [JsonIgnore]
        public string ReleaseCertifications => string.Join(';', (ContentRatings?.Results ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.CountryCode))
            .Select(item => $"{item.CountryCode!.Trim().ToUpperInvariant()}={item.Rating?.Trim()}")
            .Order(StringComparer.Ordinal));
    }

    internal sealed class TmdbSeasonEpisode
    {
        public int Id { get; set; }
        public int EpisodeNumber { get; set; }
        public string? Name { get; set; }
        public string? Overview { get; set; }
        public string? AirDate { get; set; }
        public string? StillPath { get; set; }
        public int? Runtime { get; set; }
    }

    internal sealed class TmdbTvSeasonDetail : ITmdbTaggedResponse
    {
        private List<TmdbSeasonEpisode> _episodes = [];

        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Overview { get; set; }
        public string AirDate { get; set; } = string.Empty;
        public string? PosterPath { get; set; }

        public List<TmdbSeasonEpisode> Episodes
        {
            get => _episodes;
            set { _episodes = value ?? []; EpisodesProvided = value is not null; }
        }

        [JsonIgnore] public bool EpisodesProvided { get; private set; }
        [JsonIgnore] public string? ETag { get; set; }

        /// <summary>The episode list as the source gave it, one "number:id:date" per episode.</summary>
        [JsonIgnore]
        public string EpisodeFactSnapshots => string.Join(';', Episodes.Where(item => item is not null)
            .Select(item => $"{item.EpisodeNumber}:{item.Id}:{item.AirDate}"));
    }

    internal sealed class TmdbEpisodeDetail
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Overview { get; set; }
        public string? AirDate { get; set; }
        public string? StillPath { get; set; }
        public int? Runtime { get; set; }
        public double VoteAverage { get; set; }
        public TmdbCredits? Credits { get; set; }
    }

    internal sealed class TmdbMediaListEntry
    {
        public int Id { get; set; }
        public string? Title { get; set; }
        public string? Name { get; set; }
        public string? OriginalTitle { get; set; }
        public string? OriginalName { get; set; }
        public string? ReleaseDate { get; set; }
        public string? FirstAirDate { get; set; }
        public double Popularity { get; set; }
        public string? PosterPath { get; set; }
    }

    internal sealed class TmdbCollectionDetail
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? PosterPath { get; set; }
        public List<TmdbMediaListEntry> Parts { get; set; } = [];
    }

    internal sealed class TmdbPersonProfileDetail
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? ProfilePath { get; set; }
    }

    internal sealed class TmdbPersonCredit
    {
        public int Id { get; set; }
        public string MediaType { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Name { get; set; }
        public string? OriginalTitle { get; set; }
        public string? OriginalName { get; set; }
        public string? ReleaseDate { get; set; }
        public string? FirstAirDate { get; set; }
        public string? Department { get; set; }
        public string? Job { get; set; }
        public string? Character { get; set; }
        public int? EpisodeCount { get; set; }
    }

    internal sealed class TmdbCombinedCredits
    {
        public List<TmdbPersonCredit> Cast { get; set; } = [];
        public List<TmdbPersonCredit> Crew { get; set; } = [];
    }

    internal sealed class TmdbExternalIds
    {
        public string? InstagramId { get; set; }
        public string? FacebookId { get; set; }
        public string? TwitterId { get; set; }
        public string? TiktokId { get; set; }
        public string? YoutubeId { get; set; }
    }

    internal sealed class TmdbPersonDetail
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? ProfilePath { get; set; }
        public string? Biography { get; set; }
        public string? Birthday { get; set; }
        public string? PlaceOfBirth { get; set; }
        public int Gender { get; set; }
        public string? KnownForDepartment { get; set; }
        public List<string> AlsoKnownAs { get; set; } = [];
        public TmdbCombinedCredits? CombinedCredits { get; set; }
        public TmdbExternalIds? ExternalIds { get; set; }
    }

    internal sealed class TmdbPersonKnownFor
    {
        public int Id { get; set; }
        public string MediaType { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Name { get; set; }
        public string? OriginalTitle { get; set; }
        public string? OriginalName { get; set; }
        public string? ReleaseDate { get; set; }
        public string? FirstAirDate { get; set; }
        public string? PosterPath { get; set; }
    }

    internal sealed class TmdbPersonSearchResult
    {
        public int Id { get; set; }
        public List<TmdbPersonKnownFor> KnownFor { get; set; } = [];
    }

    internal sealed class TmdbPersonSearchResponse
    {
        public List<TmdbPersonSearchResult> Results { get; set; } = [];
    }
}
