using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>The film candidates of one association pass and what is learnt about each.</summary>
public sealed partial class TmdbMetadataService
{
    private sealed partial record RankedMovie(MovieCandidate Candidate, MovieAssociationMatchingService.Evidence Evidence);

    /// <summary>What a search result says about a film, as first seen.</summary>
    internal sealed record MovieIdentityFacts(
        int Id,
        string? Title,
        string? OriginalTitle,
        string? ReleaseDate,
        int? DurationHint,
        bool HasDurationHint,
        string LocalOriginalTitle);

    /// <summary>
    /// A film found by search. Its detail, canonical runtime, titles and collection are filled in
    /// by EnrichAsync, which loads the detail once.
    /// </summary>
    internal sealed class MovieCandidate
    {
        private Task? _enrichment;

        public MovieCandidate(TmdbSearchResult result)
        {
            Result = result;
            Titles = [result.Title, result.OriginalTitle];
        }

        public MovieCandidate(TmdbSearchResult result, MovieIdentityFacts identity, MovieAssociationMatchingService.Evidence evidence)
            : this(result)
        {
            Identity = identity;
            Evidence = evidence;
        }

        public TmdbSearchResult Result { get; }
        public List<string?> Titles { get; }
        public TmdbMovieDetail? Detail { get; set; }
        public TmdbMovieRuntime? TmdbRuntime { get; set; }
        public string? Collection { get; set; }
        public bool CollectionFamily { get; set; }
        public int? ReleasePosition { get; set; }
        public MovieIdentityFacts? Identity { get; }
        public MovieAssociationMatchingService.Evidence? Evidence { get; }

        /// <summary>Loads the detail behind this candidate; set by the pass that found it.</summary>
        internal Func<MovieCandidate, Task>? Loader { get; init; }

        public Task EnrichAsync() => _enrichment ??= Loader is null ? Task.CompletedTask : Loader(this);
    }
}
