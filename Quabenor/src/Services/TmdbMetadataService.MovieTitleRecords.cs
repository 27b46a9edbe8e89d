/*
 * Defines shapes for deserializing movie alternative-title and translation JSON, plus a record
 * pairing ranked movie results with a completeness flag.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    private sealed partial record RankedMovie;

    private sealed record MovieMatches(RankedMovie[] Ranked, bool Complete);

    internal sealed class TmdbMovieAlternativeTitles
    {
        /// <summary>
        /// The initializer keeps this an empty list, not null, when the JSON omits the titles
        /// array.
        /// </summary>
        public List<TmdbAlternativeTitle> Titles { get; set; } = new();
    }

    internal sealed class TmdbAlternativeTitle
    {
        public string Title { get; set; }
    }

    internal sealed class TmdbMovieTranslations
    {
        public List<TmdbMovieTranslation> Translations { get; set; } = new();
    }

    internal sealed class TmdbMovieTranslation
    {
        [JsonPropertyName("iso_639_1")]
        public string Language { get; set; }

        /// <summary>
        /// Reuses the alternative-title shape, so only the title field is read from each
        /// translation's data object.
        /// </summary>
        public TmdbAlternativeTitle Data { get; set; }
    }
}
