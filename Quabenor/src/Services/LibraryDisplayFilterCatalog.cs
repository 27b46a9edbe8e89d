/*
 * Lists the library display filters, each with an id, the library content kinds it applies to and
 * a predicate on the item's resolved media kind. Lookups by id go through a dictionary built from
 * the list, and an unknown id yields false from every check. ResolveSelection picks the filter to
 * show from the ones a library offers.
 */
using System.Collections.Immutable;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Catalogue des filtres d'affichage des cartes média et des types de bibliothèque auxquels ils s'appliquent.
/// </summary>
internal sealed record LibraryDisplayFilterDefinition(string FilterId, LibraryContentKinds AppliesTo, Predicate<LibraryMediaKind> MediaPredicate)
{
    /// <summary>
    /// The kinds apply when the bitwise AND is non-zero, meaning at least one flag is shared. For
    /// example, a library whose kinds include Series gets every Common filter plus the Series-only
    /// ones.
    /// </summary>
    internal bool AppliesToLibrary(string? libraryType)
        => (AppliesTo & LibraryMediaTypePolicy.ContentKinds(libraryType)) != LibraryContentKinds.None;
}

internal static class LibraryDisplayFilterCatalog
{
    internal const string IncompleteCollection = "Collection incomplète";

    private const LibraryContentKinds Common = LibraryContentKinds.Movies | LibraryContentKinds.Series | LibraryContentKinds.Other;
    private static bool AnyMedia(LibraryMediaKind kind) => true;
    private static bool SeriesMedia(LibraryMediaKind kind) => kind is LibraryMediaKind.Series;

    internal static readonly IReadOnlyList<LibraryDisplayFilterDefinition> Definitions =
    [
        new("Tous", Common, AnyMedia),
        new("Non vus", Common, AnyMedia),
        new("En cours", Common, AnyMedia),
        new("Vus", Common, AnyMedia),
        new("Statut : En cours", LibraryContentKinds.Series, SeriesMedia),
        new("Statut : Terminée", LibraryContentKinds.Series, SeriesMedia),
        new("Statut : Annulée", LibraryContentKinds.Series, SeriesMedia),
        new("Sans correspondance", Common, AnyMedia),
        new(IncompleteCollection, LibraryContentKinds.Series, SeriesMedia),
        new("Doublons", Common, AnyMedia),
        new("À regarder", Common, AnyMedia),
        new("Masqués", Common, AnyMedia),
        new("Playlists", Common, AnyMedia)
    ];

    /// <summary>
    /// ToDictionary throws during type initialization if two definitions share a FilterId, so ids
    /// must stay unique. The comparer is ordinal, so lookups are case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LibraryDisplayFilterDefinition> ById =
        Definitions.ToDictionary(item => item.FilterId, StringComparer.Ordinal);

    internal static string[] AllKeys() => [.. Definitions.Select(item => item.FilterId)];
    /// <summary>
    /// Only an exact Series value counts here, so a Common filter is never reported as series-only.
    /// </summary>
    internal static bool IsSeriesOnly(string id) => ById.TryGetValue(id, out var d) && d.AppliesTo == LibraryContentKinds.Series;
    internal static string[] AvailableKeys(string libraryType) => [.. Definitions.Where(item => item.AppliesToLibrary(libraryType)).Select(item => item.FilterId)];
    internal static bool AppliesToLibrary(string id, string? libraryType)
        => ById.TryGetValue(id, out var definition) && definition.AppliesToLibrary(libraryType);

    /// <summary>
    /// The library check and the predicate must both pass. The kind comes from the library type and
    /// the metadata, so a series-only filter matches only items that resolve to Series.
    /// </summary>
    internal static bool MatchesMedia(string id, string? libraryType, TmdbMediaMetadata? metadata)
        => ById.TryGetValue(id, out var definition) && definition.AppliesToLibrary(libraryType)
            && definition.MediaPredicate(LibraryMediaTypePolicy.Resolve(libraryType, metadata).Kind);

    /// <summary>
    /// Example: if preferred is "Vus" and available is ["Tous", "Non vus"], the result is "Tous".
    /// If available is empty, the result still falls back to "Tous".
    /// </summary>
    internal static string ResolveSelection(string? preferred, IReadOnlyList<string> available)
        => available.Contains(preferred, StringComparer.Ordinal) ? preferred! : available.Contains("Tous", StringComparer.Ordinal) ? "Tous" : available.FirstOrDefault() ?? "Tous";
}
