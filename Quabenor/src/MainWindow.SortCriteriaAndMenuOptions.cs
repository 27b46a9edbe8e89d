/*
 * Defines the sort criteria and option lists shown in the library and playlist menus. The French
 * criterion keys double as localization keys and as the values saved in settings. Saved menu
 * preferences go through NormalizeMenuOptions, which maps retired keys to current ones through
 * GetSortCriterionAliases before ConfigureMenuOptions stores them, refreshes the filter and sort
 * controls, and persists the session. UpdateSortDirectionControls sets each sort-direction
 * button's arrow, tooltip and enabled state from the current criterion and direction. Other
 * members forward window-level names to view-model and service state, build metadata file paths,
 * and queue work on the background scheduler under the "main-window" owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Automation;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Each view model is created once per window and kept for its lifetime; the properties below
    /// read and write their state under the window's older field-style names.
    /// </summary>
    private readonly HomeViewModel _homeViewModel = new();
    private bool _isLibraryPlaylistsVisible;
    private CustomPlaylistData? _selectedCustomPlaylist;
    /// <summary>
    /// Sort state for the media inside the selected custom playlist; a null or blank key leaves
    /// that direction button disabled.
    /// </summary>
    private string? _customPlaylistSortKey;
    private bool _customPlaylistSortDescending;
    /// <summary>
    /// The overview key goes through GetPlaylistOverviewSortOptionKey before it drives the
    /// direction buttons.
    /// </summary>
    private string? _customPlaylistOverviewSortKey;
    private bool _customPlaylistOverviewSortDescending;
    private readonly LibraryViewModel _libraryViewModel = new();
    private readonly MediaDetailViewModel _mediaDetailViewModel = new();
    /// <summary>
    /// Not readonly and not initialized here, so _libraryWatchedMedia dereferences whatever service
    /// is assigned later.
    /// </summary>
    private WatchStateService _watchStateService;

    private IReadOnlyList<TmdbKnownForMetadata> _libraryPersonKnownFor
    {
        get => _mediaDetailViewModel.PersonKnownFor;
        set => _mediaDetailViewModel.PersonKnownFor = value;
    }

    private IReadOnlyList<TmdbPersonCreditMetadata> _libraryPersonCredits
    {
        get => _mediaDetailViewModel.PersonCredits;
        set => _mediaDetailViewModel.PersonCredits = value;
    }

    private IReadOnlyList<TmdbSeriesSeasonMetadata> _libraryDetailSeasons
    {
        get => _mediaDetailViewModel.Seasons;
        set => _mediaDetailViewModel.Seasons = value;
    }

    private IReadOnlyList<TmdbSeriesSeasonMetadata> _libraryDetailTotalSeasons
    {
        get => _mediaDetailViewModel.TotalSeasons;
        set => _mediaDetailViewModel.TotalSeasons = value;
    }

    private int? _librarySelectedSeasonNumber
    {
        get => _mediaDetailViewModel.SelectedSeasonNumber;
        set => _mediaDetailViewModel.SelectedSeasonNumber = value;
    }

    private bool _librarySeriesEpisodesPageVisible
    {
        get => _mediaDetailViewModel.EpisodesPageVisible;
        set => _mediaDetailViewModel.EpisodesPageVisible = value;
    }

    private int _librarySeriesEpisodesSeriesId
    {
        get => _mediaDetailViewModel.EpisodesSeriesId;
        set => _mediaDetailViewModel.EpisodesSeriesId = value;
    }

    private HashSet<string> _libraryWatchedMedia => _watchStateService.WatchedMedia;

    private Dictionary<string, MediaWatchProgressData> _libraryMediaProgress => _mediaRepository.LiveProgress;

    /// <summary>
    /// These French strings are both localization lookup keys and the identifiers stored in saved
    /// settings, so editing one breaks translation and orphans saved preferences. They are the
    /// criteria RenderFilteredLibraryItems and GetLibraryMetadataValues implement; the earlier
    /// names migrate through GetSortCriterionAliases.
    /// </summary>
    private static string[] LibrarySortCriterionKeys { get; } =
    {
        "Aucun tri",
        "Date d’ajout",
        "Ordre de saga",
        "Année",
        "Note TMDB",
        "Durée",
        "Genre",
        "Classification",
        "Réalisateur",
        "Acteur",
        "Scénariste",
        "Producteur",
        "Pays",
        "Studio",
        "Emplacement du dossier"
    };

    /// <summary>
    /// Recomputed on every read so the labels follow the current language, and LINQ Select keeps
    /// each label at the same index as its key.
    /// </summary>
    private static string[] LibrarySortCriterionLabels =>
        LibrarySortCriterionKeys.Select(LocalizationService.Get).ToArray();

    private static string[] CustomPlaylistSortCriterionKeys { get; } =
    {
        "Alphanumérique",
        "Année",
        "Date d’ajout",
        "Note TMDB",
        "Durée"
    };

    private static string[] CustomPlaylistSortCriterionLabels =>
        CustomPlaylistSortCriterionKeys.Select(LocalizationService.Get).ToArray();

    private static string[] PlaylistOverviewSortCriterionKeys { get; } =
    {
        "Alphanumérique",
        "Année",
        "Date d’ajout",
        "Nombre de médias"
    };

    /// <summary>
    /// An older library criterion list; a stored order that matches it exactly is treated as never
    /// customized and is replaced by the current default order.
    /// </summary>
    private static string[] PreviousLibrarySortCriterionKeys { get; } =
    {
        "Dernier ajouté",
        "Premier ajouté",
        "Alphanumérique",
        "Année",
        "Dernière modification",
        "Note TMDB — Plus élevée",
        "Note TMDB — Plus basse",
        "Durée — Plus longue",
        "Durée — Plus courte"
    };

    private static string[] PreviousCustomPlaylistSortCriterionKeys { get; } =
    {
        "Alphanumérique",
        "Année",
        "Note TMDB",
        "Durée"
    };

    /// <summary>
    /// Older playlist sort options; a stored order equal to this list, or to the older custom
    /// playlist list, is discarded when the overview sort menu is normalized.
    /// </summary>
    private static string[] PreviousPlaylistSortOptionKeys { get; } =
    {
        "Aucun tri",
        "Alphanumérique",
        "Plus récent",
        "Plus ancien"
    };

    /// <summary>
    /// The status filters the library and playlist combos offer: the ids of
    /// LibraryDisplayFilterCatalog, then the playlist media kinds. Read at call time, as those
    /// lists are initialized in another part of the class.
    /// </summary>
    private static string[] DisplayFilterOptionKeys => [.. LibraryStatusFilterKeys, .. CustomPlaylistMediaTypeFilterKeys];

    /// <summary>
    /// Menu order and hidden state for the display filter, library sort and playlist sort menus;
    /// ConfigureMenuOptions replaces each one with a normalized copy.
    /// </summary>
    private MenuOptionPreferences _displayFilterOptions = new();
    private MenuOptionPreferences _librarySortOptions = new();
    private MenuOptionPreferences _playlistSortOptions = new();

    /// <summary>
    /// Rebuilds preferences so that they contain only keys from source, with retired keys mapped to
    /// their current names.
    /// </summary>
    private static MenuOptionPreferences NormalizeMenuOptions(MenuOptionPreferences? preferences, IReadOnlyList<string> source)
    {
        var sourceSet = source.ToHashSet(StringComparer.Ordinal);
        var aliases = GetSortCriterionAliases(source);
        var storedSourceOrder = preferences?.Order ?? [];
        // Each stored key is mapped to its alias target, then unknown keys and duplicates are
        // dropped, so "Dernier ajouté" and "Premier ajouté" both collapse into a single "Date
        // d’ajout".
        var storedOrder = storedSourceOrder
            .Select(key => aliases.TryGetValue(key, out var alias) ? alias : key)
            .Where(sourceSet.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // && binds tighter than ||, so this reads (library keys and old library order) or
        // (overview keys and either old playlist order).
        if (source.SequenceEqual(LibrarySortCriterionKeys, StringComparer.Ordinal)
            && storedSourceOrder.SequenceEqual(PreviousLibrarySortCriterionKeys, StringComparer.Ordinal)
            || source.SequenceEqual(PlaylistOverviewSortCriterionKeys, StringComparer.Ordinal)
            && (storedSourceOrder.SequenceEqual(PreviousCustomPlaylistSortCriterionKeys, StringComparer.Ordinal)
                || storedSourceOrder.SequenceEqual(PreviousPlaylistSortOptionKeys, StringComparer.Ordinal)))
        {
            // An exact match with an old default list means the user never reordered it, so the
            // current default order is used instead.
            storedOrder = [];
        }

        // The stored order comes first and any source keys it lacks follow in source order; for
        // example source [A, B, C] with stored [C] gives [C, A, B].
        return new MenuOptionPreferences
        {
            Order = [.. storedOrder, .. source.Where(key => !storedOrder.Contains(key, StringComparer.Ordinal))],
            Hidden = source
                .Where(key =>
                {
                    // Hidden lists only source keys, so stale hidden entries that no longer name a
                    // criterion are dropped.
                    var hidden = preferences?.Hidden ?? [];
                    if (hidden.Contains(key, StringComparer.Ordinal))
                    {
                        return true;
                    }

                    // Collects the retired keys that map to this key and that the saved
                    // preferences mention, either in the order or in the hidden list.
                    var migratedAliases = aliases
                        .Where(pair => pair.Value == key)
                        .Select(pair => pair.Key)
                        .Where(alias => storedSourceOrder.Contains(alias, StringComparer.Ordinal)
                            || hidden.Contains(alias, StringComparer.Ordinal))
                        .ToArray();
                    // A merged key is hidden only if every retired form that was mentioned was
                    // hidden. If both "Durée — Plus longue" and "Durée — Plus courte" were hidden,
                    // "Durée" is hidden; if only one was hidden, it stays visible.
                    return migratedAliases.Length > 0
                        && migratedAliases.All(alias => hidden.Contains(alias, StringComparer.Ordinal));
                })
                .Distinct(StringComparer.Ordinal)
                .ToList()
        };
    }

    /// <summary>
    /// The alias map is picked by comparing source with the known key lists. The library and custom
    /// playlist lists share one map, the overview list has its own, and any other list gets an
    /// empty map.
    /// </summary>
    private static Dictionary<string, string> GetSortCriterionAliases(IReadOnlyList<string> source)
    {
        if (source.SequenceEqual(LibrarySortCriterionKeys, StringComparer.Ordinal)
            || source.SequenceEqual(CustomPlaylistSortCriterionKeys, StringComparer.Ordinal))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Dernier ajouté"] = "Date d’ajout",
                ["Premier ajouté"] = "Date d’ajout",
                ["Note TMDB — Plus élevée"] = "Note TMDB",
                ["Note TMDB — Plus basse"] = "Note TMDB",
                ["Durée — Plus longue"] = "Durée",
                ["Durée — Plus courte"] = "Durée"
            };
        }

        return source.SequenceEqual(PlaylistOverviewSortCriterionKeys, StringComparer.Ordinal)
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Plus récent"] = "Date d’ajout",
                ["Plus ancien"] = "Date d’ajout",
                ["Dernier ajouté"] = "Date d’ajout",
                ["Premier ajouté"] = "Date d’ajout",
                ["Plus de médias"] = "Nombre de médias",
                ["Moins de médias"] = "Nombre de médias"
            }
            : new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Maps a saved criterion to a current one. For example, "Note TMDB — Plus basse" with the
    /// library keys becomes "Note TMDB". Blank keys, or keys that still fail to match after
    /// mapping, yield fallback.
    /// </summary>
    private static string MigrateSortCriterionKey(string? key, IReadOnlyList<string> availableKeys, string fallback)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }

        if (GetSortCriterionAliases(availableKeys).TryGetValue(key, out var aliasKey))
        {
            key = aliasKey;
        }

        return availableKeys.Contains(key, StringComparer.Ordinal)
            ? key
            : fallback;
    }

    /// <summary>
    /// These criteria begin in descending order, such as newest, highest or longest first; every
    /// other criterion begins ascending.
    /// </summary>
    private static bool GetDefaultSortDescending(string criterion) =>
        criterion is "Date d’ajout"
            or "Note TMDB"
            or "Durée"
            or "Nombre de médias"
            or "Dernière modification";

    /// <summary>
    /// Criteria without their own case, including null and "Aucun tri", fall back to the
    /// alphabetical tooltips.
    /// </summary>
    private static string GetSortDirectionTooltipKey(string? criterion, bool descending) => criterion switch
    {
        "Ordre de saga" => descending ? "SortDirection.SagaNewestFirst" : "SortDirection.SagaOldestFirst",
        "Date d’ajout" or "Dernière modification" => descending ? "SortDirection.NewestFirst" : "SortDirection.OldestFirst",
        "Note TMDB" => descending ? "SortDirection.HighestRatingFirst" : "SortDirection.LowestRatingFirst",
        "Durée" => descending ? "SortDirection.LongestFirst" : "SortDirection.ShortestFirst",
        "Nombre de médias" => descending ? "SortDirection.MostFirst" : "SortDirection.FewestFirst",
        "Année" => descending ? "SortDirection.NewestYearFirst" : "SortDirection.OldestYearFirst",
        _ => descending ? "SortDirection.ZToA" : "SortDirection.AToZ"
    };

    /// <summary>
    /// Any non-blank criterion can be reversed, so the button is disabled only when no criterion is
    /// set.
    /// </summary>
    private static bool CanInvertSortCriterion(string? criterion) => !string.IsNullOrWhiteSpace(criterion);

    /// <summary>
    /// Matches the "no sort" key exactly, its localized label and both spellings of alphanumeric
    /// regardless of case; these criteria draw their arrow the other way round.
    /// </summary>
    private static bool IsAlphanumericSortCriterion(string? criterion) =>
        string.Equals(criterion, "Aucun tri", StringComparison.Ordinal)
        || string.Equals(criterion, "Alphanumérique", StringComparison.OrdinalIgnoreCase)
        || string.Equals(criterion, "Alphanumeric", StringComparison.OrdinalIgnoreCase)
        || string.Equals(criterion, LocalizationService.Get("Aucun tri"), StringComparison.OrdinalIgnoreCase);

    private void UpdateSortDirectionControls()
    {
        UpdateSortDirectionButton(LibrarySortDirectionButton, CurrentLibrarySortKey(), CurrentLibrarySortDescending());
        UpdateSortDirectionButton(LibraryPlaylistMediaSortDirectionButton, _customPlaylistSortKey, _customPlaylistSortDescending);
        // The current and legacy overview buttons share the same key and direction, so they always
        // show the same state.
        var playlistOverviewKey = GetPlaylistOverviewSortOptionKey(_customPlaylistOverviewSortKey);
        UpdateSortDirectionButton(LibraryPlaylistOverviewSortDirectionButton, playlistOverviewKey, _customPlaylistOverviewSortDescending);
        UpdateSortDirectionButton(LibraryPlaylistOverviewSortDirectionButtonLegacy, playlistOverviewKey, _customPlaylistOverviewSortDescending);
    }

    private static void UpdateSortDirectionButton(Button button, string? criterion, bool descending)
    {
        // Buttons that are null are skipped, so a missing control does not stop the others from
        // updating.
        if (button is null)
        {
            return;
        }

        var inverted = IsAlphanumericSortCriterion(criterion);
        // For ordinary criteria an ascending sort shows "↑"; for alphanumeric ones a descending
        // sort shows "↑", so "Année" ascending and "Aucun tri" descending both show "↑".
        button.Content = descending == inverted ? "↑" : "↓";
        button.ToolTip = LocalizationService.Get(GetSortDirectionTooltipKey(criterion, descending));
        button.IsEnabled = CanInvertSortCriterion(criterion);
    }

    /// <summary>
    /// Returns keys in the order stored in the preferences, skipping hidden or unavailable ones.
    /// </summary>
    private static string[] VisibleMenuOptions(MenuOptionPreferences preferences, IEnumerable<string> available)
    {
        var keys = available.ToHashSet(StringComparer.Ordinal);
        var hidden = preferences.Hidden.ToHashSet(StringComparer.Ordinal);
        // Only keys present in Order can appear, which is why NormalizeMenuOptions appends every
        // source key that the stored order lacks.
        return preferences.Order.Where(key => keys.Contains(key) && !hidden.Contains(key)).ToArray();
    }

    /// <summary>
    /// An unknown listKind returns before anything is refreshed or persisted.
    /// </summary>
    private void ConfigureMenuOptions(string listKind, MenuOptionPreferences updated)
    {
        switch (listKind)
        {
            case "display":
                _displayFilterOptions = NormalizeMenuOptions(updated, DisplayFilterOptionKeys);
                break;
            case "library-sort":
                _librarySortOptions = NormalizeMenuOptions(updated, LibrarySortCriterionKeys);
                break;
            case "playlist-sort":
                _playlistSortOptions = NormalizeMenuOptions(updated, PlaylistOverviewSortCriterionKeys);
                break;
            default:
                return;
        }

        UpdateLibraryFilterControls();
        UpdateCustomPlaylistMediaFilterControls();
        UpdatePlaylistOverviewSortControls();
        // The playlist cards are rebuilt only while the playlists page shows the overview, meaning
        // no single playlist is open.
        if (_isLibraryPlaylistsVisible && _selectedCustomPlaylist is null)
        {
            RefreshLibraryPlaylistsCards();
        }

        // Written immediately so that menu changes are saved even if the app closes right after.
        PersistSession(flushImmediately: true);
    }

    private string[] _libraryAllFiles
    {
        get => _libraryViewModel.AllFiles;
        set => _libraryViewModel.AllFiles = value;
    }

    private IReadOnlyDictionary<string, TmdbMediaMetadata> _libraryMetadataByFile
    {
        get => _libraryViewModel.MetadataByFile;
        set => _libraryViewModel.MetadataByFile = value;
    }

    private Dictionary<string, TmdbMediaMetadata> _libraryFullMetadataByFile => _libraryViewModel.FullMetadataByFile;

    private LibraryHomeSnapshotSection[] _libraryHomeLastRenderedSections
    {
        get => _homeViewModel.LastRenderedSections;
        set => _homeViewModel.LastRenderedSections = value;
    }

    /// <summary>
    /// Both problem files sit in the metadata root that StorageRootService reports, one for current
    /// problems and one for ignored ones.
    /// </summary>
    private static string SynchronizationProblemsFilePath =>
        System.IO.Path.Combine(StorageRootService.MetadataRoot, "sync-problems.json");

    private static string IgnoredSynchronizationProblemsFilePath =>
        System.IO.Path.Combine(StorageRootService.MetadataRoot, "sync-problems-ignored.json");

    /// <summary>
    /// Queues action on the shared scheduler under the "main-window" owner, by default for the SQL
    /// resource at Visible priority. The scheduler's lambda argument is ignored, and key is passed
    /// through unchanged.
    /// </summary>
    private Task<T> RunScheduled<T>(
        Func<T> action,
        BackgroundResource resource = BackgroundResource.Sql,
        BackgroundWorkPriority priority = BackgroundWorkPriority.Visible,
        string? key = null) =>
        _backgroundTaskScheduler.Schedule("main-window", priority, resource, _ => action(), key);

    /// <summary>
    /// The same as the generic overload, for actions that return no value.
    /// </summary>
    private Task RunScheduled(
        Action action,
        BackgroundResource resource = BackgroundResource.Sql,
        BackgroundWorkPriority priority = BackgroundWorkPriority.Visible,
        string? key = null) =>
        _backgroundTaskScheduler.Schedule("main-window", priority, resource, _ => action(), key);
}
