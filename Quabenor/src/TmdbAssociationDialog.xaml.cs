/*
 * A WPF dialog that searches TMDB for candidates matching a local media file and returns the row
 * the user picks. The constructor prefills title, year, duration and type from the file name and
 * the initial metadata. On load, the dialog starts a probe of the file's real duration and an
 * automatic search. SearchAsync captures the criteria and runs the movie and series searches off
 * the UI thread. It may show early rows and then the final set. Once no search is running,
 * runtimes for the visible rows are fetched one at a time, and duration-based sorts are re-applied
 * through a debounce timer. All async work records _searchGeneration when it starts and discards
 * its result if the generation has changed. Association is only allowed when the rows on screen
 * were produced by exactly the criteria currently typed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class TmdbAssociationDialog : Window
{
    /// <summary>
    /// Overall deadline for one search, applied to a token linked to the dialog lifetime. When it
    /// fires, the search reports a partial or failed result instead of hanging.
    /// </summary>
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Rows in the order the search returned them. The list is kept unsorted so every sort mode
    /// starts from relevance order. PublishRows replaces it and InvalidateSearch empties it.
    /// </summary>
    private IReadOnlyList<TmdbMediaSearchResult> _rankedResultRows = Array.Empty<TmdbMediaSearchResult>();
    /// <summary>
    /// Normalized reference title used by the AssociatedTitle sort. It is computed once, in
    /// InitializeResultSorting.
    /// </summary>
    private string _associatedSortTitle = string.Empty;
    /// <summary>
    /// One-shot timer that coalesces re-sorts triggered by runtimes arriving late.
    /// </summary>
    private DispatcherTimer? _sortRefresh;
    /// <summary>
    /// True while a duration-driven re-sort is wanted but has not been applied yet, for example
    /// because the pointer or keyboard focus is inside the list.
    /// </summary>
    private bool _sortRefreshPending;
    /// <summary>
    /// User toggle that flips the default direction of the active mode. It is reset to false
    /// whenever the mode changes.
    /// </summary>
    private bool _reverseResultSort;
    /// <summary>
    /// Declaration order matters. IsCorrespondenceSort and SortUsesDurations compare values by
    /// range. The combobox item Tags must spell these names for Enum.TryParse to match.
    /// </summary>
    private enum ResultSort
    {
        Relevance,
        Title,
        Year,
        TmdbRuntime,
        EnteredDuration,
        ActualDuration,
        MatchScore,
        AssociatedTitle
    }

    /// <summary>
    /// Reads the mode from the selected item's Tag string. No selection, a missing Tag or an
    /// unknown name all fall back to Relevance.
    /// </summary>
    private ResultSort ActiveResultSort => ResultsSortComboBox.SelectedItem is ComboBoxItem { Tag: string tag } &&
                                           Enum.TryParse(tag, out ResultSort mode)
        ? mode
        : ResultSort.Relevance;
    /// <summary>
    /// Modes whose natural order puts the largest value first: newest year, and highest title
    /// proximity or match score.
    /// </summary>
    private static bool DefaultsToDescending(ResultSort mode) =>
        mode is ResultSort.Title or ResultSort.Year or ResultSort.MatchScore or ResultSort.AssociatedTitle;
    /// <summary>
    /// Pattern precedence makes this Title or (EnteredDuration through AssociatedTitle). These are
    /// the modes where one end of the list is "best match", so the button describes best matches
    /// top or bottom rather than ascending or descending.
    /// </summary>
    private static bool IsCorrespondenceSort(ResultSort mode) =>
        mode is ResultSort.Title or >= ResultSort.EnteredDuration and <= ResultSort.AssociatedTitle;
    /// <summary>
    /// Default direction XOR the user toggle. Example: Year defaults to descending, so reversing it
    /// gives ascending. TmdbRuntime defaults to ascending, so reversing it gives descending.
    /// </summary>
    private bool SortDescending => DefaultsToDescending(ActiveResultSort) != _reverseResultSort;
    /// <summary>
    /// The range covers TmdbRuntime, EnteredDuration, ActualDuration and MatchScore. Their keys can
    /// change when runtimes arrive after the rows are shown. The title sorts cannot change that
    /// way.
    /// </summary>
    private bool SortUsesDurations => ActiveResultSort is >= ResultSort.TmdbRuntime and <= ResultSort.MatchScore;

    /// <summary>
    /// Absolute gap in minutes between a candidate runtime and a reference. Example: runtime 118
    /// with reference 121.5 gives 3.5. The result is null when the reference is missing or not
    /// positive, or when the candidate has no runtime, so the row sorts to the end.
    /// </summary>
    private static double? EnteredDurationDelta(TmdbMediaSearchResult row, double? reference) =>
        reference is > 0 && CandidateRuntimeForSort(row) is { } runtime
            ? Math.Abs(runtime - reference.Value)
            : null;

    /// <summary>
    /// Wires the sort combobox, the debounce timer and the list events. It is called once, from the
    /// constructor, after the window has been localized.
    /// </summary>
    private void InitializeResultSorting(string? referenceTitle)
    {
        _associatedSortTitle = MovieAssociationMatchingService.Key(referenceTitle);
        AutomationProperties.SetName(ResultsSortComboBox,
            LocalizationService.Get("Trier par"));
        // Each new mode starts in its own default direction and is applied immediately.
        ResultsSortComboBox.SelectionChanged += (_, _) =>
        {
            _reverseResultSort = false;
            ApplyResultSort();
        };
        // Background priority lets input and rendering run before a tick. The 220 ms interval
        // groups bursts of runtime updates into one reorder.
        _sortRefresh = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _sortRefresh.Tick += (_, _) =>
        {
            // The timer is stopped first so it fires only once. If the user is pointing at or
            // focused in the list, the reorder is skipped so rows don't move under them. The
            // pending flag stays set so ResumeDeferredResultSort can restart it.
            _sortRefresh.Stop();
            if (_closed || !_sortRefreshPending || ResultsList.IsMouseOver || ResultsList.IsKeyboardFocusWithin) return;
            _sortRefreshPending = false;
            // The mode is checked again because the user may have switched to a sort that doesn't
            // use durations since the refresh was queued. resetScroll false keeps the viewport
            // where it is.
            if (_resultsCriteria is not null && SortUsesDurations)
                PresentResultRows(SortResultRows(_rankedResultRows), resetScroll: false);
        };
        // Leaving the list with the mouse or keyboard resumes any reorder held back while the user
        // was interacting.
        ResultsList.MouseLeave += (_, _) => ResumeDeferredResultSort();
        ResultsList.IsKeyboardFocusWithinChanged += (_, _) => ResumeDeferredResultSort();
        UpdateSortControls();
    }

    /// <summary>
    /// Restarts the timer only when a reorder is pending and the user is no longer over or inside
    /// the list.
    /// </summary>
    private void ResumeDeferredResultSort()
    {
        if (_sortRefreshPending && !ResultsList.IsMouseOver && !ResultsList.IsKeyboardFocusWithin)
            _sortRefresh?.Start();
    }

    /// <summary>
    /// Called whenever a runtime or the actual duration changes. The controls are refreshed first
    /// because their help text depends on _actualDuration. Fewer than two rows, or a mode that
    /// doesn't use durations, means there is nothing to reorder.
    /// </summary>
    private void QueueDurationSort()
    {
        UpdateSortControls();
        if (_closed || !SortUsesDurations || _resultsCriteria is null || _rankedResultRows.Count < 2) return;
        // Metadata can arrive at one candidate per frame. Coalesce those value
        // updates into one display refresh while a reversible control is active.
        _sortRefreshPending = true;
        _sortRefresh?.Start();
    }

    /// <summary>
    /// Drops any pending deferred reorder. It is used before an immediate sort and when the result
    /// set is replaced, so a stale tick cannot reorder newer rows.
    /// </summary>
    private void CancelDeferredResultSort()
    {
        _sortRefresh?.Stop();
        _sortRefreshPending = false;
    }

    /// <summary>
    /// Relevance has no direction, so the button does nothing in that mode. Any other mode flips
    /// direction and re-sorts right away.
    /// </summary>
    private void ReverseSort_OnClick(object sender, RoutedEventArgs e)
    {
        if (ActiveResultSort == ResultSort.Relevance) return;
        _reverseResultSort = !_reverseResultSort;
        ApplyResultSort();
    }

    /// <summary>
    /// Immediate, user-requested sort. The deferred one is cancelled so it cannot re-apply later.
    /// explicitSort makes PresentResultRows bring the selected row into view.
    /// </summary>
    private void ApplyResultSort()
    {
        CancelDeferredResultSort();
        UpdateSortControls();
        if (_closed || _resultsCriteria is null) return;
        PresentResultRows(SortResultRows(_rankedResultRows), resetScroll: false, explicitSort: true);
    }

    /// <summary>
    /// Syncs the reverse button's glyph, tooltip and automation name, and the combobox help text,
    /// with the current mode and direction.
    /// </summary>
    private void UpdateSortControls()
    {
        ResultSort mode = ActiveResultSort;
        ReverseSortButton.IsEnabled = mode != ResultSort.Relevance;
        bool correspondence = IsCorrespondenceSort(mode);
        // For correspondence sorts the arrow reflects only the toggle: ↑ means best matches at the
        // top. For Year and TmdbRuntime it shows the actual direction, so ↓ means descending.
        ReverseSortButton.Content = (correspondence ? _reverseResultSort : SortDescending) ? "↓" : "↑";
        string orderLabel = LocalizationService.Get(correspondence
            ? _reverseResultSort
                ? "Meilleures correspondances en bas"
                : "Meilleures correspondances en haut"
            : SortDescending ? "Ordre décroissant" : "Ordre croissant");
        // No tooltip while the button is disabled in Relevance mode. The automation name then
        // falls back to the plain order label.
        ReverseSortButton.ToolTip = ReverseSortButton.IsEnabled
            ? LocalizationService.Format("{0} — inverser le tri", orderLabel)
            : null;
        AutomationProperties.SetName(ReverseSortButton,
            ReverseSortButton.ToolTip as string ?? orderLabel);
        // The keys are French source strings passed to LocalizationService. The two
        // difference-based modes pick their message depending on whether a reference duration
        // exists. Relevance and Year get no help text.
        string? helpKey = mode switch
        {
            ResultSort.Title =>
                "Compare les titres au texte saisi. Les titres qui commencent par ce texte sont prioritaires.",
            ResultSort.TmdbRuntime => "Les durées TMDB inconnues restent à la fin.",
            ResultSort.EnteredDuration =>
                _resultsCriteria?.Duration is null
                    ? "Saisissez une durée et lancez la recherche pour comparer les résultats."
                    : "Écart entre la durée TMDB et la durée saisie. Les valeurs inconnues restent à la fin.",
            ResultSort.ActualDuration =>
                _actualDuration is null
                    ? "Aucune durée réelle du fichier n’est disponible pour la comparaison."
                    : "Écart entre la durée TMDB et la durée réelle du fichier. Les valeurs inconnues restent à la fin.",
            ResultSort.MatchScore =>
                "Score de correspondance calculé par Quabenor, distinct d’une note TMDB.",
            ResultSort.AssociatedTitle =>
                "Compare les titres au titre associé ou, à défaut, au titre du fichier.",
            _ => null
        };
        // Automation help text gets an empty string rather than null when the mode has no help.
        string helpText = helpKey is null ? string.Empty : LocalizationService.Get(helpKey);
        ResultsSortComboBox.ToolTip = helpKey is null ? null : helpText;
        AutomationProperties.SetHelpText(ResultsSortComboBox, helpText);
    }

    /// <summary>
    /// Movies use the looked-up TmdbCandidateRuntime. Other types use RuntimeMinutes only when it
    /// is positive. A movie whose lookup hasn't finished therefore counts as unknown.
    /// </summary>
    private static int? CandidateRuntimeForSort(TmdbMediaSearchResult row) =>
        row.MediaType == "movie" ? row.TmdbCandidateRuntime?.Minutes : row.RuntimeMinutes is > 0 ? row.RuntimeMinutes : null;

    /// <summary>
    /// Returns a new array and leaves the input list untouched. Relevance mode or fewer than two
    /// rows returns the input as is.
    /// </summary>
    private IReadOnlyList<TmdbMediaSearchResult> SortResultRows(
        IReadOnlyList<TmdbMediaSearchResult> rows)
    {
        ResultSort mode = ActiveResultSort;
        if (mode == ResultSort.Relevance || rows.Count < 2) return rows;
        bool descending = SortDescending;
        string searchTitle = MovieAssociationMatchingService.Key(_resultsCriteria?.Query);
        // Seconds are converted to fractional minutes. Example: 7290 s gives 121.5.
        double? actual = _actualDuration is { } duration ? duration.Seconds / 60d : null;
        int? entered = _resultsCriteria?.Duration;
        // Each row gets a nullable numeric key. Guarded arms that fail, and Relevance, fall
        // through to null. Null keys go last, because false orders before true. Descending is done
        // by negating the key. Example: years 1999, 2010 and unknown in descending order give keys
        // -1999 and -2010, so the result is 2010, 1999, then unknown. OrderBy is stable, so ties
        // keep relevance order.
        return rows.Select(row => (
            row,
            Value: mode switch
            {
                ResultSort.Year when row.Year is > 0 => row.Year.Value,
                ResultSort.TmdbRuntime when CandidateRuntimeForSort(row) is { } runtime => runtime,
                ResultSort.EnteredDuration => EnteredDurationDelta(row, entered),
                ResultSort.ActualDuration => EnteredDurationDelta(row, actual),
                ResultSort.Title => MovieAssociationMatchingService.TitleProximity(searchTitle, row.Title, row.OriginalTitle),
                ResultSort.MatchScore when row.MovieMatchEvidence is { } evidence =>
                    evidence.ScoreForRuntime(row.TmdbCandidateRuntime?.Minutes),
                ResultSort.AssociatedTitle => MovieAssociationMatchingService.TitleProximity(
                    _associatedSortTitle, row.Title, row.OriginalTitle),
                _ => null
            } is { } value ? (double?)value : null
        )).OrderBy(item => item.Value is null).ThenBy(item => descending && item.Value is { } value ? -value : item.Value)
          .Select(item => item.row).ToArray();
    }

    public TmdbMediaMetadata? Result { get; private set; }
    /// <summary>
    /// The row the user associated. In modeless mode it is cleared again when the dialog is
    /// cancelled.
    /// </summary>
    public TmdbMediaSearchResult? SelectedResult { get; private set; }
    /// <summary>
    /// Runtime to hand back with the association. It is set only for movies, and only when the
    /// duration field counts as a user hint.
    /// </summary>
    public int? RequestedRuntimeMinutes { get; private set; }
    /// <summary>
    /// DialogResult can only be set on a window shown with ShowDialog, so a host that shows the
    /// dialog modelessly must set this to close through Close instead.
    /// </summary>
    public bool UseModelessPresentation { get; set; }
    /// <summary>
    /// Receives every status message. Each subscriber is called separately in SetStatus.
    /// </summary>
    public event Action<string>? StatusChanged;

    private readonly TmdbMetadataService _metadataService;
    private readonly string _filePath;
    private readonly string _language;
    /// <summary>
    /// Token source of the search in flight. It is owned by SearchAsync's using block.
    /// InvalidateSearch cancels it and OnClosed cancels it.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Parent of every linked token in the dialog. OnClosed cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Runtime labels currently loaded in the list. Through their DataContext they define which
    /// rows are realized and therefore eligible for runtime lookups.
    /// </summary>
    private readonly HashSet<TextBlock> _realizedRuntimeLabels = [];
    /// <summary>
    /// Rows already tried in this generation, so a failed lookup is not repeated. InvalidateSearch
    /// clears it.
    /// </summary>
    private readonly HashSet<(string Type, int Id)> _runtimeAttempts = [];
    /// <summary>
    /// Series runtimes by type and id. InvalidateSearch does not clear this, so a later search that
    /// returns the same series gets its runtime back without a request.
    /// </summary>
    private readonly Dictionary<(string Type, int Id), int> _seriesCandidateRuntimes = [];
    /// <summary>
    /// Non-null while FillCandidateRuntimesAsync runs, which keeps the lookup loop to one instance.
    /// InvalidateSearch cancels it through this field.
    /// </summary>
    private CancellationTokenSource? _runtimeLookup;
    /// <summary>
    /// Set after a 429 response. While set, no further runtime requests are made and visible movies
    /// are marked unavailable instead. It is reset on each invalidation.
    /// </summary>
    private bool _runtimeRateLimited;
    /// <summary>
    /// Incremented by every invalidation and on close. Work that captured an older value discards
    /// its results.
    /// </summary>
    private long _searchGeneration;
    private bool _isTmdbSearchRunning;
    private bool _closed;
    /// <summary>
    /// Makes the automatic search on load run at most once. CancelPendingSearch sets it to suppress
    /// that search.
    /// </summary>
    private bool _automaticSearchStarted;
    /// <summary>
    /// A record, so == compares values. CanAssociate and the partial-result status compare freshly
    /// captured criteria with _resultsCriteria this way.
    /// </summary>
    private sealed record SearchCriteria(
        string Query,
        int? Year,
        int? Duration,
        string Type);
    /// <summary>
    /// Diagnostic state for one search. Stage and LastResponse are written from background threads
    /// through Progress and read on the UI thread by TraceSearch, so both sides use Volatile.
    /// </summary>
    private sealed class SearchTrace(
        long generation,
        bool automatic,
        SearchCriteria criteria)
    {
        internal readonly long Generation = generation;
        internal readonly bool Automatic = automatic;
        internal readonly SearchCriteria Criteria = criteria;
        internal readonly Stopwatch Clock = Stopwatch.StartNew();
        internal string Stage = "PrepareCriteria";
        internal string LastResponse = "NoResponse";

        /// <summary>
        /// A null response only advances the stage and keeps the last recorded response.
        /// </summary>
        internal void Progress(string stage, string? response)
        {
            Volatile.Write(ref Stage, stage);
            if (response != null) Volatile.Write(ref LastResponse, response);
        }
    }

    /// <summary>
    /// Criteria that produced the rows on screen. It is null when nothing is shown, and it gates
    /// sorting, runtime lookups and association.
    /// </summary>
    private SearchCriteria? _resultsCriteria;

    /// <summary>
    /// Runtime from the initial metadata. A duration equal to it is not sent as a search hint
    /// unless the user explicitly applied the real duration.
    /// </summary>
    private readonly int? _initialDurationMinutes;
    /// <summary>
    /// The series id takes precedence over TmdbId, and the value is 0 when neither exists. It is
    /// used in traces and to choose the reference title.
    /// </summary>
    private readonly int _currentTmdbId;
    /// <summary>
    /// Media id resolved lazily from the journal. It is only used in trace lines.
    /// </summary>
    private string? _mediaId;

    /// <summary>
    /// Probed file duration. It is null until a probe succeeds, and again after a failure.
    /// </summary>
    private MediaDurationProbe.ActualMediaDuration? _actualDuration;
    /// <summary>
    /// Ensures the duration probe starts only once, even if Loaded fires again.
    /// </summary>
    private bool _durationLoadStarted;
    /// <summary>
    /// Set when the user applies the real duration. From then on the duration field counts as a
    /// hint even if it equals the initial runtime.
    /// </summary>
    private bool _durationExplicitlyApplied;

    public TmdbAssociationDialog(
        TmdbMetadataService metadataService,
        string filePath,
        string? initialTitle,
        string language,
        string? associatedDisplayName = null,
        TmdbMediaMetadata? initialMetadata = null,
        string? initialMediaType = null)
    {
        _metadataService = metadataService;
        _filePath = filePath;
        // A blank language falls back to "system".
        _language = string.IsNullOrWhiteSpace(language) ? "system" : language;
        _initialDurationMinutes = initialMetadata?.RuntimeMinutes;
        InitializeComponent();
        // The explicit media type wins over the type stored in the metadata.
        string? type = initialMediaType ?? initialMetadata?.MediaType;
        // The file name is parsed only for movies. The parsed title is preferred over
        // initialTitle.
        MovieAssociationMatchingService.Input? parsedMovie =
            string.Equals(type, "movie", StringComparison.OrdinalIgnoreCase)
            ? MovieAssociationMatchingService.Analyze(
                Path.GetFileNameWithoutExtension(filePath))
            : null;
        TitleSearchTextBox.Text = parsedMovie?.OriginalTitle ?? initialTitle ?? string.Empty;
        // The metadata year is reused for a movie only if the user edited the release year by
        // hand.
        string? customYear = initialMetadata
            is { UserEditedFields: var edited } &&
            edited.HasFlag(TmdbMediaEditedFields.ReleaseYear)
            ? initialMetadata.ReleaseYear
            : null;
        // Non-movies take the metadata year. Movies take the year written in the file name, then a
        // user-edited year, and otherwise stay empty. Example: a movie file with no year and an
        // unedited metadata year of 2004 starts with an empty year.
        YearTextBox.Text = parsedMovie is null
            ? initialMetadata?.ReleaseYear ?? string.Empty
            : parsedMovie.ExplicitYear?.ToString(CultureInfo.InvariantCulture) ?? customYear ?? string.Empty;
        // A runtime that is missing, zero or negative leaves the field empty.
        DurationTextBox.Text = initialMetadata?.RuntimeMinutes is > 0
            ? initialMetadata.RuntimeMinutes.Value.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        // Uses SeriesTmdbId when positive, otherwise TmdbId, otherwise 0.
        _currentTmdbId = initialMetadata?.SeriesTmdbId is > 0
            ? initialMetadata.SeriesTmdbId.Value
            : initialMetadata?.TmdbId ?? 0;
        // Episodes and seasons are searched as their series.
        if (type is "episode" or "season")
            type = "tv";
        // Selects the item whose Tag matches the type, case-insensitively. Otherwise the first
        // item is selected.
        MediaTypeComboBox.SelectedItem = MediaTypeComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(
                item => string.Equals(item.Tag as string, type, StringComparison.OrdinalIgnoreCase)
            ) ?? MediaTypeComboBox.Items[0];
        CurrentMediaFileText.Text = string.IsNullOrWhiteSpace(associatedDisplayName)
            ? Path.GetFileName(_filePath)
            : associatedDisplayName.Trim();
        CurrentMediaFileText.ToolTip = _filePath;
        LocalizationService.SetPreserveUserText(CurrentMediaFileText, true);
        LocalizationService.ApplyToWindow(this);
        // Reference for the AssociatedTitle sort. For an already-associated item with a display
        // title, it is the series title derived from that display title. Otherwise it is the
        // parsed movie title, then the display name, then the initial title.
        InitializeResultSorting((_currentTmdbId > 0 &&
                                 !string.IsNullOrWhiteSpace(initialMetadata?.DisplayTitle)
            ? EpisodeTitleResolver.SeriesTitle(initialMetadata.DisplayTitle)
            : parsedMovie?.Title ?? associatedDisplayName ?? initialTitle));
        // These handlers are attached only after prefilling, so setting the fields above doesn't
        // invalidate anything or change the status.
        TitleSearchTextBox.TextChanged += SearchCriteria_OnChanged;
        YearTextBox.TextChanged += SearchCriteria_OnChanged;
        DurationTextBox.TextChanged += SearchCriteria_OnChanged;
        MediaTypeComboBox.SelectionChanged += SearchCriteria_OnChanged;
    }

    /// <summary>
    /// Focuses and selects the title, starts the duration probe, then runs the automatic search
    /// once.
    /// </summary>
    private async void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        TitleSearchTextBox.Focus();
        TitleSearchTextBox.SelectAll();

        if (!_durationLoadStarted)
        {
            _durationLoadStarted = true;
            // Fire-and-forget; LoadActualDurationAsync handles its own failures.
            _ = LoadActualDurationAsync();
        }

        if (_automaticSearchStarted)
            return;
        _automaticSearchStarted = true;
        // The generation is captured and the dispatcher yields at Background priority so the
        // window renders first. If the user edited the criteria, cancelled, or closed the dialog
        // in the meantime, the automatic search is skipped.
        long generation = _searchGeneration;
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (_closed || generation != _searchGeneration)
            return;
        await SearchAsync(automatic: true);
    }

    /// <summary>
    /// SearchAsync catches its own failures, so this async void handler does not let exceptions
    /// escape.
    /// </summary>
    private async void SearchButton_OnClick(object sender, RoutedEventArgs e) =>
        await SearchAsync();

    /// <summary>
    /// Probes the file's real duration on the shared scheduler, with a 12 s deadline linked to the
    /// dialog lifetime. It updates the label, the apply button and any sort that depends on the
    /// actual duration.
    /// </summary>
    private async Task LoadActualDurationAsync()
    {
        if (_closed)
            return;

        // The previous value is cleared and a re-sort queued so ActualDuration deltas and help
        // text don't use a stale duration while detection runs.
        _actualDuration = null;
        QueueDurationSort();
        UseActualDurationButton.IsEnabled = false;
        ActualDurationText.Text = LocalizationService.Get("Durée réelle : détection…");

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            // WaitAsync stops waiting when the deadline passes, even if the scheduled work doesn't
            // observe the token.
            MediaDurationProbe.ActualMediaDuration? duration = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                kind: "media.association-duration",
                priority: BackgroundWorkPriority.Visible,
                resource: BackgroundResource.Disk,
                work: token => MediaDurationProbe.GetActualDurationAsync(_filePath, token),
                cancellationToken: deadline.Token
            ).WaitAsync(deadline.Token);

            if (_closed)
                return;

            // RoundedMinutes may yield null. In that case the duration is reported as unavailable.
            int? durationMinutes = duration is null
                ? null
                : MediaRuntimeFormat.RoundedMinutes(duration.Seconds);
            // A result that arrives after the deadline has fired is treated as unavailable too.
            if (deadline.IsCancellationRequested || durationMinutes is null)
            {
                ShowDurationUnavailable();
                return;
            }

            _actualDuration = duration;
            ActualDurationText.Text = LocalizationService.Format(
                "Durée réelle : {0}",
                MediaRuntimeFormat.Minutes(durationMinutes));
            UseActualDurationButton.IsEnabled = true;
            QueueDurationSort();
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
                ShowDurationUnavailable();
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event(
                "ASSOCIATION_ACTUAL_DURATION_FAILED",
                $"path={_filePath} {ex}");
            if (!_closed)
                ShowDurationUnavailable();
        }
    }

    /// <summary>
    /// Resets the duration state and queues a re-sort so rows lose their actual-duration deltas.
    /// </summary>
    private void ShowDurationUnavailable()
    {
        _actualDuration = null;
        ActualDurationText.Text = LocalizationService.Get("Durée réelle indisponible");
        UseActualDurationButton.IsEnabled = false;
        QueueDurationSort();
    }

    /// <summary>
    /// Copies the probed duration into the duration field, after checking on the background
    /// scheduler that the probe still matches the file.
    /// </summary>
    private async void UseActualDuration_OnClick(object sender, RoutedEventArgs e)
    {
        if (_closed ||
            _actualDuration is null ||
            !UseActualDurationButton.IsEnabled)
        {
            return;
        }

        // Captured before any await, because a re-probe can replace _actualDuration.
        MediaDurationProbe.ActualMediaDuration duration = _actualDuration;
        // Disabled while checking to prevent repeated clicks. The finally block re-enables it
        // whenever a duration is known.
        UseActualDurationButton.IsEnabled = false;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            CancellationToken token = deadline.Token;
            // IsCurrent runs as disk work with an 8 s deadline.
            bool current = await BackgroundTaskScheduler.Shared.Schedule(
                kind: "media.duration-current",
                priority: BackgroundWorkPriority.Visible,
                resource: BackgroundResource.Disk,
                work: _ => MediaDurationProbe.IsCurrent(duration),
                cancellationToken: token
            ).WaitAsync(token);
            if (_closed)
                return;
            // A stale probe is redone instead of applied. The user has to click again once the new
            // value appears.
            if (!current)
            {
                await LoadActualDurationAsync();
                return;
            }

            if (MediaRuntimeFormat.RoundedMinutes(duration.Seconds) is not { } minutes)
            {
                ShowDurationUnavailable();
                return;
            }

            // The flag is set before the equality check so that an unchanged value still counts as
            // an explicit hint for search and association.
            _durationExplicitlyApplied = true;
            // Same value already entered: the text isn't touched, so the shown results are not
            // invalidated.
            if (CaptureCriteria().Duration == minutes)
                return;

            // The text change fires SearchCriteria_OnChanged, which clears the results and asks
            // the user to search again.
            DurationTextBox.SetCurrentValue(
                TextBox.TextProperty,
                minutes.ToString(CultureInfo.InvariantCulture));
            DurationTextBox.Focus();
            DurationTextBox.SelectAll();
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
                ShowDurationUnavailable();
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event(
                "ASSOCIATION_ACTUAL_DURATION_APPLY_FAILED",
                $"path={_filePath} {ex}");
            if (!_closed)
                ShowDurationUnavailable();
        }
        finally
        {
            if (!_closed)
                UseActualDurationButton.IsEnabled = _actualDuration is not null;
        }
    }

    /// <summary>
    /// Enter in a search field runs the search and consumes the key.
    /// </summary>
    private async void SearchTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await SearchAsync();
    }

    /// <summary>
    /// Snapshot of the inputs. Year and duration are parsed with the invariant culture, and an
    /// unparsable or non-positive value becomes null. Example: " 95 " gives 95, while "0" or "1h35"
    /// gives null. A missing type Tag becomes an empty string.
    /// </summary>
    private SearchCriteria CaptureCriteria() => new(
        TitleSearchTextBox.Text.Trim(),
        int.TryParse(
            YearTextBox.Text.Trim(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int year) && year > 0 ? year : null,
        int.TryParse(
            DurationTextBox.Text.Trim(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int duration) && duration > 0 ? duration : null,
        (MediaTypeComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty);

    /// <summary>
    /// Any edit drops the shown results immediately, so rows from old criteria can never be
    /// associated.
    /// </summary>
    private void SearchCriteria_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_closed)
            return;

        InvalidateSearch();
        SetStatus(LocalizationService.Get("Critères modifiés. Cliquez sur Rechercher."));
    }

    /// <summary>
    /// The generation is bumped first so every in-flight continuation sees itself as stale. Then
    /// the search is cancelled, results and runtime lookups are cleared, and the busy state is
    /// reset. The QueueCandidateRuntimes call inside SetSearchBusy returns early because
    /// _resultsCriteria is now null.
    /// </summary>
    private void InvalidateSearch()
    {
        _searchGeneration++;
        // The field is cleared before Cancel so nothing reached from cancellation still sees the
        // old source as the active search.
        CancellationTokenSource? cancellation = _searchCancellation;
        _searchCancellation = null;
        cancellation?.Cancel();
        _resultsCriteria = null;
        _rankedResultRows = Array.Empty<TmdbMediaSearchResult>();
        CancelDeferredResultSort();
        UpdateSortControls();
        // Only cancelled here. The lookup loop's finally block clears _runtimeLookup and re-queues
        // lookups.
        _runtimeLookup?.Cancel();
        _runtimeAttempts.Clear();
        _runtimeRateLimited = false;
        SelectedResult = null;
        ResultsList.SelectedItem = null;
        ResultsList.ItemsSource = null;
        SetSearchBusy(false);
    }

    /// <summary>
    /// A search is current only while the dialog is open and no invalidation has happened since its
    /// trace was created.
    /// </summary>
    private bool IsCurrentSearch(SearchTrace trace) =>
        !_closed && trace.Generation == _searchGeneration;

    private async Task SearchAsync(bool automatic = false)
    {
        if (_closed) return;
        SearchCriteria criteria = CaptureCriteria();
        // Invalidation happens before the empty check, so an empty query still clears the old
        // results.
        InvalidateSearch();

        if (criteria.Query.Length == 0)
        {
            SetStatus(LocalizationService.Get("Entrez un titre à rechercher."));
            return;
        }

        // The trace records the generation after InvalidateSearch has incremented it.
        var trace = new SearchTrace(_searchGeneration, automatic, criteria);
        using CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        cancellation.CancelAfter(SearchTimeout);
        // Published so InvalidateSearch can cancel this search. The using block disposes it when
        // the method returns.
        _searchCancellation = cancellation;
        CancellationToken token = cancellation.Token;
        // The duration is sent as a hint only if the user changed it from the stored runtime or
        // applied the real duration. Example: stored 120 with field 120 gives no hint, while field
        // 118 gives 118.
        int? durationHint = _durationExplicitlyApplied || criteria.Duration != _initialDurationMinutes
            ? criteria.Duration
            : null;
        try
        {
            SetSearchBusy(true);
            SetStatus(LocalizationService.Get("Recherche TMDB en cours…"));
            TraceSearch("TmdbAssociationSearchBegin", trace, token);
            // Runs on the thread pool. Type "movie" uses only the movie association search, which
            // can push early rows through PublishFastRows. An empty type runs that search and the
            // series search concurrently and returns movies first. Any other type uses
            // GatherSearchResultsAsync alone, which always reports Completed.
            Task<(IReadOnlyList<TmdbMediaSearchResult> Rows, bool Completed)> criteriaTask =
                Task.Run(async () =>
                {
                    // Called by the metadata service off the UI thread. Rows are prepared there
                    // and then posted with the search token. The posted callback checks the
                    // generation, the busy flag and cancellation again before showing anything.
                    void PublishFastRows(IReadOnlyList<TmdbMediaSearchResult> rows)
                    {
                        PrepareRows(rows);
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            if (!IsCurrentSearch(trace) ||
                                !_isTmdbSearchRunning ||
                                token.IsCancellationRequested)
                            {
                                return;
                            }
                            // Scroll is reset only for the first batch shown. Later early batches
                            // keep the user's viewport.
                            PublishRows(rows, criteria, _resultsCriteria is null);
                            SetStatus(LocalizationService.Get(
                                "Premiers résultats — vérification des correspondances…"));
                        }, DispatcherPriority.Normal, token);
                    }
                    // Fire-and-forget lookup of the media id, used only in trace lines.
                    _ = ResolveDiagnosticIdentityAsync(token);
                    if (criteria.Type is "movie" or "")
                    {
                        Task<(IReadOnlyList<TmdbMediaSearchResult> Rows, bool Completed)> movieSearch =
                            _metadataService.SearchMovieAssociationAsync(
                                _filePath,
                                criteria.Query,
                                criteria.Year,
                                durationHint,
                                _language,
                                PublishFastRows,
                                trace.Progress,
                                token);
                        if (criteria.Type == "movie")
                        {
                            (IReadOnlyList<TmdbMediaSearchResult> Rows, bool Completed) fast =
                                await movieSearch.ConfigureAwait(false);
                            PrepareRows(fast.Rows);
                            return fast;
                        }
                        Task<List<TmdbMediaSearchResult>> seriesSearch =
                            GatherSearchResultsAsync(criteria, trace, token, true);
                        // Both tasks were already started, so they run in parallel. Completed only
                        // reflects the movie search.
                        await Task.WhenAll(movieSearch, seriesSearch).ConfigureAwait(false);
                        (IReadOnlyList<TmdbMediaSearchResult> Rows, bool Completed) movies =
                            await movieSearch.ConfigureAwait(false);
                        PrepareRows(movies.Rows);
                        List<TmdbMediaSearchResult> series = await seriesSearch.ConfigureAwait(false);
                        IReadOnlyList<TmdbMediaSearchResult> combined = [.. movies.Rows, .. series];
                        return (combined, movies.Completed);
                    }
                    List<TmdbMediaSearchResult> candidates =
                        await GatherSearchResultsAsync(criteria, trace, token).ConfigureAwait(false);
                    return ((IReadOnlyList<TmdbMediaSearchResult>)candidates, true);
                }, token);
            // Logs any fault of the background task, including one raised after WaitAsync below
            // has stopped waiting because of the timeout or a cancellation.
            _ = criteriaTask.ContinueWith(fault =>
            {
                UiPerformanceTrace.Event(
                    "TMDB_ASSOCIATION_SEARCH_LATE_FAILURE",
                    $"request={trace.Generation} {fault.Exception}");
            }, CancellationToken.None,
               TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            (IReadOnlyList<TmdbMediaSearchResult> results, bool completed) =
                await criteriaTask.WaitAsync(token);
            // The search was superseded while it ran, so its rows are dropped.
            if (!IsCurrentSearch(trace)) return;
            trace.Progress("RenderResults", null);
            PublishRows(
                results,
                criteria,
                _resultsCriteria is null);
            // Incomplete searches are reported as partial. Otherwise the status reports no results
            // or the result count.
            SetStatus(!completed
                ? LocalizationService.Get("Recherche TMDB partielle. Vous pouvez réessayer.")
                : results.Count == 0
                    ? LocalizationService.Get("Aucun résultat trouvé")
                    : LocalizationService.Format("{0} résultat(s) trouvé(s).", results.Count));
            trace.Progress("Completed", null);
        }
        catch (OperationCanceledException)
        {
            // Cancellations from InvalidateSearch are silent, because that path already set its
            // own status.
            if (!IsCurrentSearch(trace)) return;
            // A cancelled token here means the deadline or the dialog lifetime ended this search.
            // Otherwise the cancellation came from inside the remote operation.
            TraceSearch(
                token.IsCancellationRequested
                    ? "TmdbAssociationSearchStall"
                    : "TMDB_ASSOCIATION_SEARCH_CANCELLED",
                trace,
                token,
                token.IsCancellationRequested
                    ? "OverallSearchDeadline"
                    : "RemoteOperationCancelled");
            // If early rows for these same criteria are on screen, the search is reported as
            // partial rather than failed.
            SetStatus(_resultsCriteria == criteria
                ? LocalizationService.Get("Recherche TMDB partielle. Vous pouvez réessayer.")
                : LocalizationService.Get(
                    "La recherche TMDB n’a pas pu être complétée. Réessayez."));
        }
        catch (TmdbNotConfiguredException ex)
        {
            TraceSearch(
                "TMDB_ASSOCIATION_SEARCH_FAILED",
                trace,
                token,
                ex.ToString());
            if (IsCurrentSearch(trace))
                SetStatus(LocalizationService.Get("Ajoutez votre jeton TMDB avant de rechercher une association."));
        }
        catch (Exception ex)
        {
            TraceSearch(
                "TMDB_ASSOCIATION_SEARCH_FAILED",
                trace,
                token,
                ex.ToString());
            if (IsCurrentSearch(trace))
                SetStatus(_resultsCriteria == criteria
                    ? LocalizationService.Get("Recherche TMDB partielle. Vous pouvez réessayer.")
                    : LocalizationService.Get(
                        "La recherche TMDB n’a pas pu être complétée. Réessayez."));
        }
        finally
        {
            // Only the current search may clear the busy state. A superseded one must not touch
            // the state of the search that replaced it.
            if (IsCurrentSearch(trace))
            {
                _searchCancellation = null;
                SetSearchBusy(false);
            }
            TraceSearch("TmdbAssociationSearchEnd", trace, token);
        }
    }

    /// <summary>
    /// Runs every query variant one after another and merges the results. Rows with an id of zero
    /// or less are skipped, and duplicates are removed by media type and id, case-insensitively.
    /// seriesOnly is passed through to the metadata service.
    /// </summary>
    private async Task<List<TmdbMediaSearchResult>> GatherSearchResultsAsync(
        SearchCriteria criteria,
        SearchTrace trace,
        CancellationToken token,
        bool seriesOnly = false)
    {
        var results = new List<TmdbMediaSearchResult>();
        var seenResults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string query in BuildSearchQueries(criteria.Query))
        {
            token.ThrowIfCancellationRequested();
            foreach (TmdbMediaSearchResult result in await _metadataService.SearchMediaAsync(
                         query,
                         criteria.Year,
                         criteria.Type,
                         _language,
                         criteria.Duration,
                         token,
                         trace.Progress,
                         seriesOnly).ConfigureAwait(false))
            {
                string resultKey = $"{result.MediaType}:{result.TmdbId}";
                if (result.TmdbId > 0 && seenResults.Add(resultKey))
                    results.Add(result);
            }
        }
        // Rows are prepared on this background thread before the UI ever sees them.
        trace.Progress("BuildResults", null);
        PrepareRows(results);
        token.ThrowIfCancellationRequested();
        return results;
    }

    /// <summary>
    /// Fills the display-only fields (type label, poster URL, match explanation) on each row.
    /// </summary>
    private static void PrepareRows(IEnumerable<TmdbMediaSearchResult> results)
    {
        foreach (TmdbMediaSearchResult result in results)
        {
            result.TypeLabel = string.Equals(
                result.MediaType,
                "tv",
                StringComparison.OrdinalIgnoreCase)
                ? LocalizationService.Get("Série")
                : LocalizationService.Get("Film");
            // The poster URL is the resolved image base plus "w342" plus the poster path. No path
            // means no URL.
            result.PosterUrl = string.IsNullOrWhiteSpace(result.PosterPath)
                ? null
                : TmdbMetadataService.ResolvedImageBaseUrl + "w342" + result.PosterPath;
            UpdateMatchExplanation(result);
        }
    }

    /// <summary>
    /// Builds the " · "-joined explanation from the row's match evidence. Rows without evidence are
    /// left unchanged.
    /// </summary>
    private static void UpdateMatchExplanation(TmdbMediaSearchResult result)
    {
        MovieAssociationMatchingService.Evidence? evidence = result.MovieMatchEvidence;
        if (evidence is null)
            return;
        var messages = new List<string>();
        if (evidence.MatchedTitle is { } matchedTitle)
        {
            // Known title-match kinds map to a message. Unknown kinds add nothing, which leads to
            // the "to confirm" message unless the match came through a collection.
            string? key = evidence.TitleMatch switch
            {
                "Exact" or "NumberedTitle" => "Titre reconnu : {0}",
                "WithoutNumber" => "Titre reconnu sans le numéro : {0}",
                "FinalSVariant" or "SingleLetterVariant" => "Titre proche : {0}",
                _ => null
            };
            if (key is not null)
                messages.Add(LocalizationService.Format(key, matchedTitle));
        }
        if (messages.Count == 0 && evidence.TitleMatch != "Collection")
            messages.Add(LocalizationService.Get("Titre à confirmer"));
        if (evidence.YearMatches)
            messages.Add(LocalizationService.Get("Année correspondante"));
        if (evidence.YearConflict)
            messages.Add(LocalizationService.Get("Année différente"));
        // The gap uses the candidate's looked-up runtime. The label says whether it is measured
        // against the real or the entered duration.
        if (evidence.RuntimeDifference(result.TmdbCandidateRuntime?.Minutes) is { } delta)
        {
            messages.Add(LocalizationService.Format(
                evidence.UsesActualDuration
                    ? "Écart avec la durée réelle : {0:0.#} min"
                    : "Écart avec la durée saisie : {0:0.#} min",
                delta));
        }
        if (!string.IsNullOrWhiteSpace(evidence.Collection))
        {
            messages.Add(LocalizationService.Format(
                "Collection TMDB : {0}",
                evidence.Collection));
        }
        // A sequel number found in the TMDB title is reported as confirmed. Otherwise it is only a
        // hint taken from the local name.
        if (evidence.Number is { } number)
        {
            messages.Add(evidence.NumberConfirmed
                ? LocalizationService.Format(
                    "Numéro {0} reconnu dans le titre",
                    number)
                : LocalizationService.Format(
                    "Numéro local {0} : indice de suite",
                    number));
        }
        if (evidence.ReleasePosition is { } releasePosition)
        {
            messages.Add(LocalizationService.Format(
                "Position par date de sortie : {0}",
                releasePosition));
        }
        if (evidence.NumberConflict)
            messages.Add(LocalizationService.Get("Numéro de suite à vérifier"));
        result.MatchExplanation = string.Join(" · ", messages);
    }

    /// <summary>
    /// Makes rows current and shows them. Movie rows are only traced. Series rows with a positive
    /// runtime update the cache, and series rows without one get a cached value back.
    /// </summary>
    private void PublishRows(
        IReadOnlyList<TmdbMediaSearchResult> rows,
        SearchCriteria criteria,
        bool resetScroll)
    {
        foreach (TmdbMediaSearchResult candidate in rows)
        {
            if (candidate.MediaType == "movie")
            {
                if (candidate.TmdbCandidateRuntime is { } runtime)
                    TraceCandidateRuntime(candidate, runtime);
                continue;
            }
            var candidateKey = (candidate.MediaType, candidate.TmdbId);
            if (candidate.RuntimeMinutes is { } candidateRuntime && candidateRuntime > 0)
            {
                _seriesCandidateRuntimes[candidateKey] = candidateRuntime;
            }
            else if (_seriesCandidateRuntimes.TryGetValue(candidateKey, out var cachedRuntime))
            {
                candidate.RuntimeMinutes = cachedRuntime;
            }
        }
        // Assigned before sorting, because SortResultRows reads the query from _resultsCriteria.
        _resultsCriteria = criteria;
        _rankedResultRows = rows;
        CancelDeferredResultSort();
        UpdateSortControls();
        // In Relevance mode with a selection and no scroll reset, the on-screen order is kept. New
        // rows are appended after it at int.MaxValue, in relevance order because OrderBy is
        // stable. This stops the list from jumping under a selection when the final rows replace
        // early ones.
        if (ActiveResultSort == ResultSort.Relevance && ResultsList.SelectedItem is TmdbMediaSearchResult &&
            !resetScroll &&
            ResultsList.ItemsSource is IEnumerable<TmdbMediaSearchResult> current)
        {
            Dictionary<(string Type, int Id), int> positions = current
                .Select((row, index) => new { Key = (row.MediaType, row.TmdbId), index })
                .ToDictionary(row => row.Key, row => row.index);
            rows = rows.OrderBy(row => positions.GetValueOrDefault(
                (row.MediaType, row.TmdbId), int.MaxValue)).ToArray();
        }
        else
        {
            rows = SortResultRows(rows);
        }
        PresentResultRows(rows, resetScroll);
    }

    /// <summary>
    /// Shows rows while preserving the user's context. The selection is restored by type and id,
    /// because new result objects replace old ones. An explicit sort with a selection scrolls to
    /// that row. A reset, or an explicit sort without a selection, goes to the top. Otherwise the
    /// previous offset is restored.
    /// </summary>
    private void PresentResultRows(
        IReadOnlyList<TmdbMediaSearchResult> rows,
        bool resetScroll,
        bool explicitSort = false)
    {
        TmdbMediaSearchResult? selected = ResultsList.SelectedItem as TmdbMediaSearchResult;
        ScrollViewer? viewer = FindScrollViewer(ResultsList);
        double? verticalOffset = viewer?.VerticalOffset;

        // ItemsSource is only reassigned when the sequence differs, so an unchanged list doesn't
        // regenerate its item containers.
        if (ResultsList.ItemsSource is not IEnumerable<TmdbMediaSearchResult> current ||
            !current.SequenceEqual(rows))
        {
            ResultsList.ItemsSource = rows;
            ResultsList.SelectedItem = selected is null
                ? null
                : rows.FirstOrDefault(row =>
                    row.TmdbId == selected.TmdbId && row.MediaType == selected.MediaType);
        }
        // Re-enabled here because early rows arrive while SetSearchBusy has the list disabled.
        ResultsList.IsEnabled = true;
        AssociateButton.IsEnabled = CanAssociate;
        if (explicitSort && ResultsList.SelectedItem is { } visibleSelection)
        {
            // The reordered row stays selected, but its scroll owner keeps the
            // user's previous viewport until selection visibility is applied.
            ResultsList.ScrollIntoView(visibleSelection);
        }
        else if (resetScroll || explicitSort)
        {
            ResetResultsScrollPosition();
        }
        else
        {
            double offset = verticalOffset ?? 0;
            viewer?.ScrollToVerticalOffset(offset);
        }
    }

    /// <summary>
    /// Writes one trace line with the criteria, the stage, the elapsed time, cancellation state and
    /// last response of a search. Volatile reads pair with the writes in SearchTrace.Progress.
    /// </summary>
    private void TraceSearch(
        string name,
        SearchTrace trace,
        CancellationToken token,
        string? error = null)
    {
        UiPerformanceTrace.Event(
            name,
            $"media={_mediaId ?? "unresolved"} path={_filePath} current_tmdb={_currentTmdbId} " +
            $"request={trace.Generation} automatic={trace.Automatic} type={trace.Criteria.Type} " +
            $"title={trace.Criteria.Query} year={trace.Criteria.Year} " +
            $"duration_minutes={trace.Criteria.Duration} stage={Volatile.Read(in trace.Stage)} " +
            $"elapsed_ms={trace.Clock.ElapsedMilliseconds} cancellation={token.IsCancellationRequested} " +
            $"last_response={Volatile.Read(in trace.LastResponse)} {error}");
    }

    /// <summary>
    /// Cancelling also clears the shown results through InvalidateSearch.
    /// </summary>
    private void CancelSearch_OnClick(object sender, RoutedEventArgs e)
    {
        InvalidateSearch();
        SetStatus(LocalizationService.Get("Recherche annulée. Vous pouvez réessayer."));
    }

    /// <summary>
    /// Clears the failing image's source, logs the error and marks the event handled.
    /// </summary>
    private void Poster_OnImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (_closed)
        {
            e.Handled = true;
            return;
        }

        if (sender is Image image)
            image.SetCurrentValue(Image.SourceProperty, null);
        UiPerformanceTrace.Event(
            "TMDB_ASSOCIATION_POSTER_FAILED",
            e.ErrorException?.ToString());
        e.Handled = true;
    }

    /// <summary>
    /// Resolves the journal's media id for trace lines. The lookup is skipped once known, and
    /// CompareExchange keeps the first value stored if two lookups finish.
    /// </summary>
    private async Task ResolveDiagnosticIdentityAsync(CancellationToken token)
    {
        if (_mediaId != null) return;
        try
        {
            string? mediaId = await BackgroundTaskScheduler.Shared.Schedule(
                    kind: "tmdb.association-identity",
                    priority: BackgroundWorkPriority.Visible,
                    resource: BackgroundResource.Sql,
                    work: _ => QuabenorOperationJournal.MediaIdForPath(_filePath),
                    cancellationToken: token)
                .ConfigureAwait(false);
            if (!token.IsCancellationRequested)
                Interlocked.CompareExchange(ref _mediaId, mediaId, null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            UiPerformanceTrace.Event(
                "TMDB_ASSOCIATION_IDENTITY_CANCELLED",
                _filePath);
        }
        catch (Exception ex)
        {
            UiPerformanceTrace.Event(
                "TMDB_ASSOCIATION_IDENTITY_FAILED",
                $"path={_filePath} {ex}");
        }
    }

    /// <summary>
    /// Scrolls to the top now and again at Loaded priority, after the new items are laid out. The
    /// second scroll is skipped if the window is hidden or a newer search has started.
    /// </summary>
    private void ResetResultsScrollPosition()
    {
        FindScrollViewer(ResultsList)?.ScrollToTop();
        long generation = _searchGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (IsVisible && generation == _searchGeneration)
                FindScrollViewer(ResultsList)?.ScrollToTop();
        }));
    }

    /// <summary>
    /// Builds de-duplicated query variants, case-insensitively, with surrounding spaces, colons and
    /// dashes trimmed. The first variant is always the whitespace-collapsed query. Example: "Alpha:
    /// Beta" gives "Alpha: Beta", "Alpha" and "Beta". An empty or blank query gives no queries.
    /// </summary>
    private static IReadOnlyList<string> BuildSearchQueries(string query)
    {
        string collapsed = string.Join(' ', query.Split(
            new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0)
            return Array.Empty<string>();
        var queries = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? value)
        {
            string? normalized = value?.Trim(' ', ':', '-', '–', '—');
            if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized))
                queries.Add(normalized);
        }

        Add(collapsed);
        // Three or more single letters separated by dots or spaces are also tried joined. Example:
        // "A.B.C." adds "ABC".
        if (System.Text.RegularExpressions.Regex.IsMatch(
                collapsed,
                @"^[\p{L}](?:[.\s]+[\p{L}]){2,}[.]?$"))
        {
            Add(System.Text.RegularExpressions.Regex.Replace(collapsed, @"[.\s]+", string.Empty));
        }
        // Only the first occurrence of each divider is used, and only when it is neither the first
        // nor the last character.
        foreach (char divider in new[] { ':', '–', '—' })
        {
            int index = collapsed.IndexOf(divider);
            if (index > 0 && index < collapsed.Length - 1)
            {
                Add(collapsed[..index]);
                Add(collapsed[(index + 1)..]);
            }
        }
        // A long English subtitle sometimes fails as a whole even when the
        // complete French title or the beginning of the English title exists.
        foreach (string separator in new[] { " et ", " and ", " avec ", " with ", " & " })
        {
            // Only the first match of each separator is used, case-insensitively. The check
            // requires non-empty text on both sides. Example: "Alpha and the Beta" adds "Alpha",
            // "the Beta" and "Beta".
            int index = collapsed.IndexOf(
                separator,
                StringComparison.OrdinalIgnoreCase);
            if (index > 0 && index < collapsed.Length - separator.Length)
            {
                Add(collapsed[..index]);
                string secondPart = collapsed[(index + separator.Length)..];
                Add(secondPart);
                Add(RemoveLeadingArticle(secondPart));
            }
        }
        return queries;
    }

    /// <summary>
    /// Removes the first article from the list that prefixes the value, and only that one, as long
    /// as text remains after it. Example: "l'Homme" gives "Homme", while "The" alone is returned
    /// unchanged.
    /// </summary>
    private static string RemoveLeadingArticle(string value)
    {
        foreach (string article in new[]
        {
            "le ", "la ", "les ", "l'", "the ", "a ", "an ", "un ", "une ", "des ", "du "
        })
        {
            if (value.StartsWith(article, StringComparison.OrdinalIgnoreCase) &&
                value.Length > article.Length)
            {
                return value[article.Length..].Trim();
            }
        }
        return value;
    }

    private async void AssociateButton_OnClick(object sender, RoutedEventArgs e) =>
        await AssociateSelectedAsync();

    private async void ResultsList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        await AssociateSelectedAsync();

    /// <summary>
    /// Completes synchronously. It stores the selected row and the requested runtime, which is set
    /// for movies only and follows the same hint rule as the search, then closes the dialog as
    /// accepted.
    /// </summary>
    private Task AssociateSelectedAsync()
    {
        if (!CanAssociate || ResultsList.SelectedItem is not TmdbMediaSearchResult selected)
            return Task.CompletedTask;
        SelectedResult = selected;
        int? requestedRuntime;
        requestedRuntime = selected.MediaType == "movie" &&
            CaptureCriteria().Duration is { } runtime && runtime > 0 &&
            (_durationExplicitlyApplied || runtime != _initialDurationMinutes)
            ? runtime
            : null;
        RequestedRuntimeMinutes = requestedRuntime;

        CloseAssociationDialog(true);
        return Task.CompletedTask;
    }

    private void ResultsList_OnSelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        AssociateButton.IsEnabled = CanAssociate;
    }

    /// <summary>
    /// Association needs results produced by exactly the current criteria, compared by record
    /// value, and a selected row. While a search is still running, only movie rows may be
    /// associated.
    /// </summary>
    private bool CanAssociate =>
        !_closed &&
        _resultsCriteria is not null &&
        _resultsCriteria == CaptureCriteria() &&
        ResultsList.SelectedItem is TmdbMediaSearchResult selected &&
        (!_isTmdbSearchRunning || selected.MediaType == "movie");

    /// <summary>
    /// Scrolls one line per wheel event, whatever the delta size. When the list can't scroll, the
    /// event is left unhandled so it keeps bubbling.
    /// </summary>
    private void ResultsList_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollViewer? viewer = FindScrollViewer(ResultsList);
        if (viewer is null || viewer.ScrollableHeight <= 0)
            return;

        if (e.Delta > 0)
            viewer.LineUp();
        else if (e.Delta < 0)
            viewer.LineDown();
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer found, including
    /// the root itself.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer viewer)
            return viewer;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// While busy, the list is disabled and the cancel button shown. Going idle starts runtime
    /// lookups for the visible rows.
    /// </summary>
    private void SetSearchBusy(bool busy)
    {
        _isTmdbSearchRunning = busy;
        ResultsList.IsEnabled = !busy;
        CancelSearchButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AssociateButton.IsEnabled = CanAssociate;
        if (!busy)
            QueueCandidateRuntimes();
    }

    /// <summary>
    /// Runtime labels register when loaded, marking their rows as visible candidates for a lookup.
    /// </summary>
    private void ResultRuntime_OnLoaded(object sender, RoutedEventArgs e)
    {
        _realizedRuntimeLabels.Add((TextBlock)sender);
        QueueCandidateRuntimes();
    }

    private void ResultRuntime_OnUnloaded(object sender, RoutedEventArgs e)
    {
        _realizedRuntimeLabels.Remove((TextBlock)sender);
    }

    /// <summary>
    /// A recycled container gets a new row as DataContext, which may need its runtime fetched.
    /// </summary>
    private void ResultRuntime_OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e) => QueueCandidateRuntimes();

    /// <summary>
    /// Lookups start only when idle, with results shown and no loop running. Under a rate limit,
    /// visible movies without a runtime are marked unavailable instead of being queried.
    /// </summary>
    private void QueueCandidateRuntimes()
    {
        if (_closed || _isTmdbSearchRunning || _resultsCriteria is null || _runtimeLookup is not null)
            return;
        if (_runtimeRateLimited)
        {
            foreach (TmdbMediaSearchResult row in RealizedCandidates()
                .Where(row => row.MediaType == "movie" && row.TmdbCandidateRuntime is null))
            {
                ApplyMovieRuntime(row, new TmdbMovieRuntime(
                    row.TmdbId,
                    null,
                    TmdbMovieRuntimeSource.Unavailable));
            }
            return;
        }
        _ = FillCandidateRuntimesAsync();
    }

    /// <summary>
    /// Visible rows: taken from loaded labels, with a positive id, still present in the list, with
    /// duplicates removed.
    /// </summary>
    private IEnumerable<TmdbMediaSearchResult> RealizedCandidates() =>
        _realizedRuntimeLabels
            .Select(label => label.DataContext)
            .OfType<TmdbMediaSearchResult>()
            .Where(row => row.TmdbId > 0 && ResultsList.Items.Contains(row))
            .Distinct();

    /// <summary>
    /// Nothing happens when the row rejects the value. Only a change in minutes refreshes the
    /// explanation and queues a duration re-sort.
    /// </summary>
    private void ApplyMovieRuntime(
        TmdbMediaSearchResult row,
        TmdbMovieRuntime runtime)
    {
        int? beforeMinutes = row.TmdbCandidateRuntime?.Minutes;
        if (!row.SetTmdbCandidateRuntime(runtime))
            return;
        TraceCandidateRuntime(row, runtime);
        if (beforeMinutes != runtime.Minutes)
        {
            UpdateMatchExplanation(row);
            QueueDurationSort();
        }
    }

    /// <summary>
    /// Traces one candidate runtime against the probed, stored and user-entered durations. The
    /// user-entered value follows the same hint rule as the search.
    /// </summary>
    private void TraceCandidateRuntime(
        TmdbMediaSearchResult row,
        TmdbMovieRuntime runtime)
    {
        double? storedMinutes = _actualDuration is { } duration
            ? duration.Seconds / 60d
            : null;
        int? customMinutes = CaptureCriteria().Duration is { } entered &&
            (_durationExplicitlyApplied ||
             entered != _initialDurationMinutes)
            ? entered
            : null;
        int? rawMinutes = runtime.Source == TmdbMovieRuntimeSource.Unavailable
            ? null
            : runtime.RawMinutes;
        UiPerformanceTrace.Event(
            "TMDB_ASSOCIATION_CANDIDATE_RUNTIME",
            $"request={_searchGeneration} title={row.Title} year={row.Year} tmdb_id={runtime.MovieId} " +
            $"tmdb_runtime_raw={rawMinutes} local_minutes={storedMinutes:F2} stored_minutes={_initialDurationMinutes} " +
            $"custom_minutes={customMinutes} candidate_display_minutes={runtime.Minutes} " +
            $"runtime_source={(runtime.Source == TmdbMovieRuntimeSource.Unavailable ? "Unknown" : "TMDB")} " +
            $"lookup={runtime.Source} cache_key=movie:{runtime.MovieId}:en-US");
    }

    /// <summary>
    /// A lookup result is applied only if the dialog is open, the loop hasn't been cancelled, the
    /// generation is unchanged and the row is still listed.
    /// </summary>
    private bool IsLiveRuntimeRow(
        TmdbMediaSearchResult row,
        long generation,
        CancellationTokenSource lookup) =>
        !_closed &&
        !lookup.IsCancellationRequested &&
        generation == _searchGeneration &&
        ResultsList.Items.Contains(row);

    /// <summary>
    /// Sequential runtime loop with one request at a time and a 6 s limit each. The selected row
    /// goes first, then the first visible row that lacks a runtime and hasn't been tried. Series
    /// rows found in the cache skip the network.
    /// </summary>
    private async Task FillCandidateRuntimesAsync()
    {
        // Linked to the dialog lifetime. InvalidateSearch cancels it through _runtimeLookup.
        using var lookup = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        long generation = _searchGeneration;
        _runtimeLookup = lookup;
        try
        {
            // Let input and paint finish after their Background promotion
            // before starting bounded network verification.
            await Dispatcher.Yield(DispatcherPriority.Background);
            while (!lookup.IsCancellationRequested &&
                   !_isTmdbSearchRunning && _resultsCriteria is not null)
            {
                TmdbMediaSearchResult? row = RealizedCandidates()
                    .OrderByDescending(
                        result => ReferenceEquals(
                            result,
                            ResultsList.SelectedItem as TmdbMediaSearchResult))
                    .FirstOrDefault(result => (result.MediaType == "movie"
                        ? result.TmdbCandidateRuntime is null
                        : result.RuntimeMinutes is null) &&
                          !_runtimeAttempts.Contains((result.MediaType, result.TmdbId)));
                if (row is null) break;
                var key = (row.MediaType, row.TmdbId);
                // The row is marked attempted before any await, so a failure is not retried in
                // this generation.
                _runtimeAttempts.Add(key);
                if (row.MediaType != "movie" &&
                    _seriesCandidateRuntimes.TryGetValue(key, out var cachedRuntime))
                {
                    row.RuntimeMinutes = cachedRuntime;
                    QueueDurationSort();
                    continue;
                }
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lookup.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(6));
                try
                {
                    if (row.MediaType == "movie")
                    {
                        TmdbMovieRuntime runtime =
                            await _metadataService.GetAssociationMovieRuntimeAsync(
                                row.TmdbId,
                                deadline.Token);
                        // A stale result is dropped. The loop condition then checks for
                        // cancellation.
                        if (!IsLiveRuntimeRow(row, generation, lookup)) continue;
                        ApplyMovieRuntime(row, runtime);
                    }
                    else
                    {
                        int? runtime = await _metadataService.GetAssociationCandidateRuntimeAsync(
                            row, _language, deadline.Token);
                        if (IsLiveRuntimeRow(row, generation, lookup) && runtime is > 0)
                        {
                            _seriesCandidateRuntimes[key] = runtime.Value;
                            row.RuntimeMinutes = runtime;
                            QueueDurationSort();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure on a row that is no longer live ends the loop quietly.
                    if (!IsLiveRuntimeRow(row, generation, lookup)) return;
                    if (row.MediaType == "movie")
                    {
                        ApplyMovieRuntime(row, new TmdbMovieRuntime(
                            row.TmdbId,
                            null,
                            TmdbMovieRuntimeSource.Unavailable));
                    }
                    UiPerformanceTrace.Event(
                        "TMDB_ASSOCIATION_RUNTIME_UNAVAILABLE",
                        $"tmdb={row.TmdbId} type={row.MediaType} error={exception.GetType().Name}");
                    // A 429 response stops the loop. The flag is set only if this lookup wasn't
                    // cancelled, so a late failure cannot mark the next search as rate-limited
                    // after InvalidateSearch has reset it.
                    if (exception is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
                    {
                        if (!lookup.IsCancellationRequested)
                            _runtimeRateLimited = true;
                        break;
                    }
                }
            }
        }
        finally
        {
            // Cleared before re-queuing so QueueCandidateRuntimes doesn't return early. After a
            // cancellation, lookups restart for the new generation. After a rate limit, the
            // remaining visible movies are marked unavailable.
            _runtimeLookup = null;
            if (lookup.IsCancellationRequested || _runtimeRateLimited)
                QueueCandidateRuntimes();
        }
    }

    /// <summary>
    /// The label is always updated. Subscribers are called one by one, so a throwing handler is
    /// logged without stopping the others. Nothing is raised after the dialog has closed.
    /// </summary>
    private void SetStatus(string status)
    {
        StatusText.Text = status;
        if (_closed || StatusChanged == null)
            return;
        foreach (Action<string> callback in StatusChanged.GetInvocationList().OfType<Action<string>>())
        {
            try { callback(status); }
            catch (Exception ex) { UiPerformanceTrace.Event("TMDB_ASSOCIATION_STATUS_HANDLER_FAILED", ex.ToString()); }
        }
    }

    /// <summary>
    /// Also marks the automatic search as started, so a later Loaded event won't launch one.
    /// </summary>
    internal void CancelPendingSearch()
    {
        if (_closed)
            return;
        _automaticSearchStarted = true;
        InvalidateSearch();
        SetStatus(LocalizationService.Get("Recherche annulée. Vous pouvez réessayer."));
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e) =>
        CloseAssociationDialog(false);

    /// <summary>
    /// While the sort dropdown is open, Escape is left to the dropdown instead of closing the
    /// dialog.
    /// </summary>
    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !ResultsSortComboBox.IsDropDownOpen)
        {
            CloseAssociationDialog(false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// In modeless mode the window is closed directly, and a cancellation clears SelectedResult. In
    /// modal mode, setting DialogResult closes the window.
    /// </summary>
    private void CloseAssociationDialog(bool accepted)
    {
        if (UseModelessPresentation)
        {
            if (!accepted) SelectedResult = null;
            Close();
            return;
        }
        DialogResult = accepted;
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// _closed is set first so every pending continuation's guard sees the dialog as closed. The
    /// generation bump makes in-flight results stale. The lifetime source is cancelled before it is
    /// disposed, so all linked tokens fire.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _searchGeneration++;
        _isTmdbSearchRunning = false;
        _searchCancellation?.Cancel();
        _searchCancellation = null;
        _lifetime.Cancel();
        CancelDeferredResultSort();
        _realizedRuntimeLabels.Clear();
        _lifetime.Dispose();
        base.OnClosed(e);
    }
}
