/*
 * Order turns movie entries into file paths arranged in saga blocks. Each entry is first projected
 * into a SortEntry that settles its collection id, release date, year and source label from TMDB
 * metadata and any matching observed facts. Entries sharing a positive collection id form one
 * block; every other entry forms its own block keyed by path. Blocks are ordered by their anchor
 * text and entries inside a block by ReleaseComparer, and descending reverses both levels. The
 * optional diagnostic callback receives one line per entry whose metadata has a positive TmdbId.
 */
using System.Globalization;
using FusePlayer.Models;

namespace FusePlayer.Services;

/// <summary>
/// Tri local en sagas. Il respecte le rangement déjà filtré par l'utilisateur,
/// puis crée des blocs cinématographiques standard avec les données TMDB
/// persistées. Les films sans collection restent chacun dans leur propre bloc.
/// </summary>
internal static class MovieSagaSort
{
    internal const string Criterion = "Ordre de saga";

    /// <summary>
    /// Input row; Facts, when given, override the persisted metadata only if they pass the checks
    /// in Order.
    /// </summary>
    internal sealed record Entry(
        string Path,
        string Title,
        string MediaId,
        TmdbMediaMetadata? Metadata,
        MovieSagaFacts? Facts = null);

    private sealed record SortEntry(
        Entry Item,
        int? CollectionId,
        DateOnly? ReleaseDate,
        int? Year,
        string OfficialTitle,
        string CollectionName,
        string Source);

    /// <summary>
    /// True when the content kinds of the library type include the Movies flag, even if other kinds
    /// are set too.
    /// </summary>
    internal static bool AppliesToLibrary(string type) =>
        (LibraryMediaTypePolicy.ContentKinds(type) & LibraryContentKinds.Movies) != 0;

    internal static string[] Order(
        IEnumerable<Entry> items,
        bool descending,
        Action<Entry, string>? diagnostic = null)
    {
        var sortable = items.Select(item =>
        {
            var movieMetadata = LibraryMediaTypePolicy.MetadataKind(item.Metadata) == LibraryMediaKind.Movie
                ? item.Metadata
                : null;
            // Facts count only for the same TMDB movie and, once the collection is loaded, only if
            // observed no earlier than MatchedUtc. For example, facts from the 1st are dropped if
            // the metadata was matched on the 2nd.
            var facts = movieMetadata is { } current &&
                        item.Facts is { } observed &&
                        observed.MovieId == current.TmdbId &&
                        (!current.MovieCollectionLoaded || observed.ObservedUtc >= current.MatchedUtc)
                ? observed
                : null;
            // La collection n'est retenue que pour un film identifié sur TMDB ;
            // les faits observés, s'ils existent, font foi même sans collection.
            int? collectionId = movieMetadata?.TmdbId is > 0
                ? facts is not null ? facts.CollectionId : movieMetadata.CollectionId
                : null;
            // Only an exact "yyyy-MM-dd" string parses; a bare "2019", an empty string or null
            // yields no date.
            DateOnly? releaseDate = DateOnly.TryParseExact(
                    facts?.ReleaseDate ?? movieMetadata?.MovieReleaseDate,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedReleaseDate)
                ? parsedReleaseDate
                : null;
            // Sans date complète, l'année TMDB sert de repli tant que
            // l'utilisateur ne l'a pas modifiée lui-même.
            int? fallbackYear = !releaseDate.HasValue &&
                               movieMetadata is not null &&
                               !movieMetadata.UserEditedFields.HasFlag(TmdbMediaEditedFields.ReleaseYear)
                ? int.TryParse(
                    movieMetadata.ReleaseYear,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var parsedFallbackYear) &&
                  parsedFallbackYear is >= 1 and <= 9999
                    ? parsedFallbackYear
                    : null
                : null;
            // A full date wins over the fallback year, which is only computed when no date parsed.
            var year = releaseDate?.Year ?? fallbackYear;
            // The label feeds only the diagnostic text; "NotMovie" also silences that entry's
            // diagnostics later.
            var source = movieMetadata is null
                ? "NotMovie"
                : collectionId is > 0
                    ? releaseDate.HasValue
                        ? facts?.DateSource ?? "PersistedTmdbReleaseDate"
                        : year.HasValue
                            ? "OfficialYearFallback"
                            : "NoDateStableFallback"
                    : facts is not null || movieMetadata.MovieCollectionLoaded
                        ? "NoTmdbCollection"
                        : "CollectionUnverified";
            // A zero or negative collection id becomes null, so the entry falls into a per-file
            // block.
            return new SortEntry(
                item,
                collectionId is > 0 ? collectionId : null,
                releaseDate,
                year,
                facts?.OriginalTitle ?? movieMetadata?.OriginalTitle ?? "",
                facts?.CollectionName ?? movieMetadata?.CollectionName ?? "",
                source);
        }).ToArray();

        // File keys compare case-insensitively, so two paths differing only in letter case share
        // one block.
        var blocks = sortable
            .GroupBy(entry => entry.CollectionId is > 0
                ? "collection:" + entry.CollectionId.Value.ToString(CultureInfo.InvariantCulture)
                : "file:" + entry.Item.Path,
                StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Ascending release order. The first element is the earliest, or the one sorted
                // last by its tie-breakers when dates are missing.
                var releaseOrdered = group.OrderBy(entry => entry, ReleaseComparer.Instance)
                    .ToArray();
                var first = releaseOrdered[0];
                // A standalone file, or a collection block whose entries all carry the same TmdbId
                // (the same movie twice), is anchored on the first entry's visible title.
                if (first.CollectionId is not { } collectionId ||
                    !releaseOrdered.Skip(1).Any(entry =>
                        entry.Item.Metadata?.TmdbId != first.Item.Metadata?.TmdbId))
                {
                    // Un fichier sans collection, ou un bloc qui ne réunit
                    // qu'un seul film, garde son titre visible comme ancre.
                    return (
                        Key: group.Key,
                        Anchor: first.Item.Title,
                        Entries: releaseOrdered,
                        AnchorSource: "VisibleTitle");
                }
                // The anchor is the trimmed collection name that comes first in natural order, so
                // differing spellings across entries settle on one name.
                var name = releaseOrdered.Select(entry => entry.CollectionName.Trim())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .OrderBy(name => name, NaturalTextComparer.Instance)
                    .FirstOrDefault();
                // Falls back to the earliest non-blank official title, then to "Collection " plus
                // the id, such as "Collection 10".
                var originalTitle = releaseOrdered.Select(entry => entry.OfficialTitle)
                    .Where(title => !string.IsNullOrWhiteSpace(title))
                    .FirstOrDefault();
                return (
                    Key: group.Key,
                    Anchor: name ?? originalTitle ??
                            "Collection " + collectionId.ToString(CultureInfo.InvariantCulture),
                    Entries: releaseOrdered,
                    AnchorSource: name is not null
                        ? "CollectionName"
                        : originalTitle is not null
                            ? "OriginalTitle"
                            : "CollectionId");
            })
            .ToArray();

        // Le sens est appliqué au bloc, puis à l'intérieur du bloc : sa logique
        // reste donc intelligible et le changement de direction est strictement
        // symétrique, sans second moteur de tri caché.
        IEnumerable<(string Key, string Anchor, SortEntry[] Entries, string AnchorSource)> orderedBlocks =
            descending
                ? blocks.OrderByDescending(group => group.Anchor, NaturalTextComparer.Instance)
                    .ThenByDescending(group => group.Key, StringComparer.Ordinal)
                : blocks.OrderBy(group => group.Anchor, NaturalTextComparer.Instance)
                    .ThenBy(group => group.Key, StringComparer.Ordinal);
        // Sized for every input entry, since each one contributes exactly one path.
        var result = new List<string>(sortable.Length);
        foreach (var group in orderedBlocks)
        {
            var local = 0;
            // Descending reverses the release order inside the block as well as the block order.
            var groupEntries = descending ? group.Entries.AsEnumerable().Reverse() : group.Entries;
            foreach (var entry in groupEntries)
            {
                result.Add(entry.Item.Path);
                // local is the 1-based position inside the block; position in the diagnostic uses
                // result.Count after Add, which is also 1-based.
                local++;
                if (diagnostic is null)
                    continue;
                // Seuls les films identifiés sur TMDB sont décrits ; un média
                // non-film reste totalement silencieux.
                if (!(entry.Item.Metadata?.TmdbId is > 0 && entry.Source != "NotMovie"))
                    continue;
                // The previous check requires TmdbId > 0, which cannot hold with null metadata, so
                // the ! is sound.
                var movieMetadata = entry.Item.Metadata!;
                diagnostic(entry.Item,
                    $"title={entry.Item.Title} tmdb_title={entry.OfficialTitle} movie={movieMetadata.TmdbId} " +
                    $"collection={entry.CollectionId} collection_name={entry.CollectionName} release_date={entry.ReleaseDate:yyyy-MM-dd} " +
                    $"year={entry.Year} source={entry.Source} position={result.Count} local_collection_position={local} " +
                    $"descending={descending} sort_anchor={group.Anchor} anchor_source={group.AnchorSource}");
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Missing years and dates map to int.MaxValue and DateOnly.MaxValue, so undated entries sort
    /// after dated ones. For example, 2001, then 2005, then no year.
    /// </summary>
    private sealed class ReleaseComparer : IComparer<SortEntry>
    {
        internal static readonly ReleaseComparer Instance = new();

        public int Compare(SortEntry? left, SortEntry? right)
        {
            // Null entries sort before any non-null entry.
            if (ReferenceEquals(left, right))
                return 0;
            if (left is null)
                return -1;
            if (right is null)
                return 1;
            // L'année d'abord, puis la date complète, le titre officiel et
            // enfin les identifiants pour garder un ordre parfaitement stable.
            var comparison = (left.Year ?? int.MaxValue).CompareTo(right.Year ?? int.MaxValue);
            if (comparison is 0)
                comparison = (left.ReleaseDate ?? DateOnly.MaxValue)
                    .CompareTo(right.ReleaseDate ?? DateOnly.MaxValue);
            if (comparison is 0)
                comparison = NaturalTextComparer.Instance.Compare(left.OfficialTitle, right.OfficialTitle);
            if (comparison is 0)
                comparison = (left.Item.Metadata?.TmdbId ?? 0).CompareTo(right.Item.Metadata?.TmdbId ?? 0);
            if (comparison is 0)
                comparison = string.Compare(left.Item.MediaId, right.Item.MediaId, StringComparison.Ordinal);
            if (comparison is 0)
                comparison = string.Compare(left.Item.Path, right.Item.Path, StringComparison.OrdinalIgnoreCase);
            // The final ordinal comparison separates paths that differ only in letter case,
            // keeping the order deterministic.
            if (comparison is 0)
                comparison = string.Compare(left.Item.Path, right.Item.Path, StringComparison.Ordinal);
            return comparison;
        }
    }
}
