using System.IO;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private string[]? _collectionGroupKeyFiles;
    private MediaLibraryData? _collectionGroupKeyLibrary;
    private Dictionary<string, string> _collectionGroupKeyByPath = new(StringComparer.OrdinalIgnoreCase);
    private string[]? _facetValueFiles;
    private IReadOnlyDictionary<string, TmdbMediaMetadata>? _facetValueMetadata;
    private Dictionary<string, Dictionary<string, string>> _facetValues = new(StringComparer.Ordinal);

    /// <summary>
    /// The key of the card a file belongs to: the naturally first file of its series folder in a
    /// series library, the canonical version of its movie work otherwise, or the file itself. A
    /// file whose key is its own path stands for its group.
    /// </summary>
    private string BuildCollectionGroupKey(string path)
    {
        var library = _selectedMediaLibrary;
        if (!ReferenceEquals(_collectionGroupKeyFiles, _libraryAllFiles) ||
            !ReferenceEquals(_collectionGroupKeyLibrary, library))
        {
            var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (IsSeriesLibrary(library?.Type))
            {
                foreach (var group in _libraryAllFiles
                    .Select(file => (Path: file, Key: GetSeriesFolderIdentityKey(file, library) ?? GetSeriesFolderGroupKey(file, library)))
                    .Where(item => item.Key != null)
                    .GroupBy(item => item.Key!, StringComparer.OrdinalIgnoreCase))
                {
                    var first = group.Select(item => item.Path).OrderBy(file => file, NaturalPathComparer.Instance).First();
                    foreach (var item in group) byPath[item.Path] = first;
                }
            }

            _collectionGroupKeyByPath = byPath;
            _collectionGroupKeyFiles = _libraryAllFiles;
            _collectionGroupKeyLibrary = library;
        }

        if (_collectionGroupKeyByPath.TryGetValue(path, out var key)) return key;
        return IsSeriesLibrary(library?.Type) ? path : _mediaRepository.GetMovieWork(path)?.Canonical?.Path ?? path;
    }

    private bool HasTmdbIdentity(string path) =>
        _libraryMetadataByFile.TryGetValue(path, out var metadata) &&
        (metadata.TmdbId > 0 || metadata.SeriesTmdbId is > 0);

    private bool MatchesSeriesStatusForCollection(string path, string status) =>
        _libraryMetadataByFile.TryGetValue(path, out var metadata) &&
        IsSeriesMedia(metadata, _selectedMediaLibrary) &&
        MatchesLibrarySeriesStatus(metadata.SeriesStatus, status);

    /// <summary>
    /// The last collection result computed for the group of this file in the selected library, or
    /// null when none was computed yet.
    /// </summary>
    private SeriesCollectionResult? TryGetCollectionMetadata(string path) =>
        _selectedMediaLibrary is { } library &&
        _collectionGroups.TryGetValue(library, out var groups) &&
        groups.TryGetValue(BuildCollectionGroupKey(path), out var cache)
            ? cache.Result
            : null;

    /// <summary>
    /// True when the group owns more regular episodes (season above 0) than TMDB expects, counted
    /// from the files on disk or from the collection result, whichever is larger.
    /// </summary>
    private bool SeriesHasOwnedEpisodesBeyondTmdb(string path, SeriesCollectionResult collection)
    {
        var group = BuildCollectionGroupKey(path);
        var owned = _libraryAllFiles
            .Where(file => string.Equals(BuildCollectionGroupKey(file), group, StringComparison.OrdinalIgnoreCase))
            .Select(file => _libraryMetadataByFile.GetValueOrDefault(file))
            .Where(metadata => metadata is { SeasonNumber: > 0, EpisodeNumber: > 0 })
            .Select(metadata => (metadata!.SeasonNumber, metadata.EpisodeNumber))
            .Distinct()
            .Count();
        return collection.Expected > 0 && Math.Max(owned, collection.Owned) > collection.Expected;
    }

    /// <summary>
    /// Per criterion, the first value of each file of the library (genre, year, director…). Only
    /// the criterion chosen in the sort menu is read, once until the file list or the metadata map
    /// is replaced.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> facetValueCache
    {
        get
        {
            if (!ReferenceEquals(_facetValueFiles, _libraryAllFiles) ||
                !ReferenceEquals(_facetValueMetadata, _libraryMetadataByFile))
            {
                _facetValues = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                _facetValueFiles = _libraryAllFiles;
                _facetValueMetadata = _libraryMetadataByFile;
            }

            var criterion = ResolveLibraryFilterKey(LibrarySortCriterionCombo?.SelectedItem as string, LibrarySortCriterionKeys);
            if (criterion is "Note TMDB" or "Durée" or "Date d’ajout" || _facetValues.ContainsKey(criterion))
                return _facetValues;
            var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in _libraryAllFiles)
            {
                var value = GetLibraryMetadataValues(path, criterion).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(value)) byPath[path] = value;
            }
            _facetValues[criterion] = byPath;
            return _facetValues;
        }
    }

    /// <summary>
    /// The metadata of a file as cached for the library view, or an empty record (TMDB id 0).
    /// </summary>
    private MainWindow _mediaDetailsService => this;

    private TmdbMediaMetadata GetCachedMetadata(string path) =>
        _libraryMetadataByFile.GetValueOrDefault(path) ??
        new TmdbMediaMetadata { FilePath = path, DisplayTitle = Path.GetFileNameWithoutExtension(path) };

    /// <summary>
    /// "Note TMDB" sorts by rating, "Durée" by runtime. Files without a value always come last;
    /// ties go by title, then by path.
    /// </summary>
    private string[] OrderLibraryPathsByNumericCriterion(
        IEnumerable<string> paths,
        string criterion,
        bool descending,
        Func<string, string>? titleSelector)
    {
        titleSelector ??= GetLibraryRenderedTitle;
        double? Value(string path)
        {
            var metadata = _libraryMetadataByFile.GetValueOrDefault(path);
            double? value = criterion == "Durée" ? metadata?.RuntimeMinutes : metadata?.TmdbRating;
            return value is > 0 ? value : null;
        }

        var keyed = paths.Select(path => (Path: path, Value: Value(path))).ToArray();
        var withValue = keyed.Where(item => item.Value.HasValue);
        var ordered = descending
            ? withValue.OrderByDescending(item => item.Value)
            : withValue.OrderBy(item => item.Value);
        return ordered
            .ThenBy(item => titleSelector(item.Path), NaturalTextComparer.Instance)
            .ThenBy(item => item.Path, NaturalPathComparer.Instance)
            .Concat(keyed.Where(item => !item.Value.HasValue)
                .OrderBy(item => titleSelector(item.Path), NaturalTextComparer.Instance)
                .ThenBy(item => item.Path, NaturalPathComparer.Instance))
            .Select(item => item.Path)
            .ToArray();
    }

    /// <summary>
    /// The title a library card shows for this file.
    /// </summary>
    private string GetLibraryRenderedTitle(string path) =>
        GetLibraryCardTitle(path, _libraryMetadataByFile.GetValueOrDefault(path), _selectedMediaLibrary);

    /// <summary>
    /// Values stored joined with commas ("Drame, Action") split, trimmed and without duplicates.
    /// </summary>
    private static IEnumerable<string> SplitLibraryValues(string? joined) =>
        string.IsNullOrWhiteSpace(joined)
            ? []
            : joined.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The status filters a playlist offers: the library ones except the incomplete-collection
    /// filter, which needs a library, then the media kinds; hidden options are left out.
    /// </summary>
    private string[] GetAvailableCustomPlaylistFilterKeys()
    {
        var visible = VisibleMenuOptions(_displayFilterOptions,
            LibraryStatusFilterKeys.Where(key => key != IncompleteCollectionFilter).Concat(CustomPlaylistMediaTypeFilterKeys));
        return visible.Length == 0 ? ["Tous"] : visible;
    }

    /// <summary>
    /// The sort title of the whole series: one set by the user on any file of the same series wins,
    /// then the record's own sort title, then its display title.
    /// </summary>
    private string GetSeriesSortTitle(string path, TmdbMediaMetadata metadata)
    {
        var seriesId = GetSeriesTmdbId(metadata);
        var edited = seriesId <= 0 ? null : _libraryMetadataByFile
            .Where(pair => !string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value)
            .FirstOrDefault(item => GetSeriesTmdbId(item) == seriesId &&
                item.UserEditedFields.HasFlag(TmdbMediaEditedFields.SortTitle) &&
                !string.IsNullOrWhiteSpace(item.SortTitle));
        if (metadata.UserEditedFields.HasFlag(TmdbMediaEditedFields.SortTitle) && !string.IsNullOrWhiteSpace(metadata.SortTitle))
            return metadata.SortTitle;
        return edited?.SortTitle ??
            (string.IsNullOrWhiteSpace(metadata.SortTitle) ? metadata.DisplayTitle : metadata.SortTitle);
    }
}
