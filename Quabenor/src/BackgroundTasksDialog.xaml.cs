/*
 * Shows background tasks from the local scheduler and a remote library host in one list, and lets
 * the user filter them by state and send pause, resume, cancel, retry and force-start requests.
 * Each refresh merges the local and host snapshots and passes them through ApplySnapshot, which
 * orders and filters the tasks and synchronizes the observable row collection bound to the list.
 * Refreshes come from a one-second timer, from coalesced scheduler change events, from the first
 * render, and from user actions. All of them run on the dispatcher thread. A click-opened
 * technical help popup is tied to one anchor button and closes whenever scrolling, selection,
 * window geometry or the anchor itself changes. Closing the window sets _closed, unhooks every
 * handler and cancels the pending host fetch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

public partial class BackgroundTasksDialog : Window
{
    /// <summary>
    /// The button the open help popup is anchored to, or null when no popup is open.
    /// </summary>
    private Button? _technicalHelpAnchor;
    private readonly BackgroundTaskScheduler _scheduler;
    private readonly DispatcherTimer _refreshTimer;
    private readonly Action<string, string> _trace;
    private readonly long _openTimestamp;
    /// <summary>
    /// Stops host fetches from overlapping. A plain bool is enough because it is read and written
    /// only on the dispatcher thread.
    /// </summary>
    private bool _remoteRefreshInFlight;
    /// <summary>
    /// A 0/1 flag set through Interlocked, so that scheduler change events raised in a burst queue
    /// only one dispatcher refresh.
    /// </summary>
    private int _localRefreshQueued;
    /// <summary>
    /// Null until the first host result arrives. It changes only when availability flips, so
    /// registration traces are written once per transition.
    /// </summary>
    private bool? _hostAvailable;
    private bool _closed;
    /// <summary>
    /// Allows only the first refresh failure to be reported. It is cleared again after each
    /// successful ApplySnapshot.
    /// </summary>
    private bool _refreshFailureLogged;
    /// <summary>
    /// Increasing counter that gives each task its place within its category.
    /// </summary>
    private long _nextArrivalOrder;

    private void InitializeTechnicalHelp()
    {
        // The handledEventsToo flag is true, so scroll changes still close the popup even when an
        // inner control has already marked the event handled.
        TaskList.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(TechnicalHelpOwner_OnScrollChanged),
            true);
        TaskList.SelectionChanged += TechnicalHelpOwner_OnSelectionChanged;
        LocationChanged += TechnicalHelpOwner_OnGeometryChanged;
        SizeChanged += TechnicalHelpOwner_OnSizeChanged;
        DpiChanged += TechnicalHelpOwner_OnDpiChanged;
        Deactivated += TechnicalHelpOwner_OnGeometryChanged;
    }

    private void DisposeTechnicalHelp()
    {
        CloseTechnicalHelp();
        // Delegates compare equal by target and method, so this new delegate instance removes the
        // one added in InitializeTechnicalHelp.
        TaskList.RemoveHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(TechnicalHelpOwner_OnScrollChanged));
        TaskList.SelectionChanged -= TechnicalHelpOwner_OnSelectionChanged;
        LocationChanged -= TechnicalHelpOwner_OnGeometryChanged;
        SizeChanged -= TechnicalHelpOwner_OnSizeChanged;
        DpiChanged -= TechnicalHelpOwner_OnDpiChanged;
        Deactivated -= TechnicalHelpOwner_OnGeometryChanged;
    }

    private void TechnicalDetails_OnExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded is a routed event that bubbles up, so events from nested expanders are ignored
        // here. The fields are bound only when a row's own details open.
        if (!ReferenceEquals(sender, e.OriginalSource))
        {
            return;
        }

        if (sender is Expander expander &&
            expander.Content is ItemsControl technicalFields &&
            expander.DataContext is BackgroundTaskRow row)
        {
            technicalFields.ItemsSource = row.TechnicalFields;
        }
    }

    private void TechnicalDetails_OnCollapsed(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, e.OriginalSource))
        {
            CloseTechnicalHelp();
        }
    }

    private void TechnicalFields_OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (sender is not ItemsControl technicalFields)
        {
            return;
        }

        // Fields stay bound only while the list is visible. A hidden or unrelated context gets
        // null, so collapsed rows hold no items.
        technicalFields.ItemsSource = technicalFields.IsVisible && e.NewValue is BackgroundTaskRow row
            ? row.TechnicalFields
            : null;
    }

    private void TechnicalFields_OnIsVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool isVisible &&
            isVisible &&
            sender is ItemsControl technicalFields &&
            technicalFields.DataContext is BackgroundTaskRow row)
        {
            technicalFields.ItemsSource = row.TechnicalFields;
        }
    }

    private void TechnicalHelp_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button button ||
            button.DataContext is not BackgroundTaskTechnicalField field)
        {
            return;
        }

        // A second click on the same anchor while the popup is open acts as a toggle and just
        // closes it.
        if (ReferenceEquals(_technicalHelpAnchor, button) && TechnicalHelpPopup.IsOpen)
        {
            CloseTechnicalHelp();
            return;
        }

        // Clears any previous anchor and its subscriptions before the popup is set up for the new
        // button.
        CloseTechnicalHelp();
        TechnicalHelpPopup.DataContext = field.Presentation;
        // If placement cannot be prepared, the state is reset and the popup is never opened.
        if (!StableToolTipPlacementService.PrepareClickPopup(
                TechnicalHelpPopup,
                button,
                TechnicalHelpSurface))
        {
            CloseTechnicalHelp();
            return;
        }

        _technicalHelpAnchor = button;
        // These subscriptions let the popup close itself when its anchor unloads or becomes
        // hidden. CloseTechnicalHelp removes them.
        button.Unloaded += TechnicalHelpAnchor_OnUnloaded;
        button.IsVisibleChanged += TechnicalHelpAnchor_OnIsVisibleChanged;

        try
        {
            TechnicalHelpPopup.IsOpen = true;
            _trace("TASK_TECHNICAL_HELP_OPEN", "field=" + field.Id);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            CloseTechnicalHelp();
            UiPerformanceTrace.Event("TASK_TECHNICAL_HELP_FAILED", error.ToString());
        }
    }

    /// <summary>
    /// Can be called any number of times. It detaches the anchor first, then resets the popup so no
    /// stale target, placement callback or content remains.
    /// </summary>
    private void CloseTechnicalHelp()
    {
        Button? owner = _technicalHelpAnchor;
        if (owner is not null)
        {
            _technicalHelpAnchor = null;
            owner.Unloaded -= TechnicalHelpAnchor_OnUnloaded;
            owner.IsVisibleChanged -= TechnicalHelpAnchor_OnIsVisibleChanged;
        }

        // Fields for named XAML elements are null until InitializeComponent assigns them.
        if (TechnicalHelpPopup is null)
        {
            return;
        }

        TechnicalHelpPopup.IsOpen = false;
        TechnicalHelpPopup.PlacementTarget = null;
        TechnicalHelpPopup.CustomPopupPlacementCallback = null;
        TechnicalHelpPopup.DataContext = null;
    }

    private void TechnicalHelpPopup_OnClosed(object? sender, EventArgs e)
    {
        // Cleans up only when the popup has really closed, for example when it was dismissed
        // outside this code.
        if (!TechnicalHelpPopup.IsOpen)
        {
            CloseTechnicalHelp();
        }
    }

    private void TechnicalHelp_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        CloseTechnicalHelp();
        e.Handled = true;
    }

    private void TechnicalHelpButton_OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // The anchor now shows a different field, so the open popup content would be stale.
        if (ReferenceEquals(sender, _technicalHelpAnchor))
        {
            CloseTechnicalHelp();
        }
    }

    private void TechnicalHelpAnchor_OnUnloaded(object sender, RoutedEventArgs e)
    {
        CloseTechnicalHelp();
    }

    private void TechnicalHelpAnchor_OnIsVisibleChanged(
        object? sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool isVisible && !isVisible)
        {
            CloseTechnicalHelp();
        }
    }

    private void TechnicalHelpOwner_OnScrollChanged(
        object? sender,
        ScrollChangedEventArgs e)
    {
        // ScrollChanged can also arrive with every change at zero. Only real movement, viewport
        // changes or extent changes close the popup.
        if (e.VerticalChange != 0 || e.HorizontalChange != 0 ||
            e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0 ||
            e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
        {
            CloseTechnicalHelp();
        }
    }

    private void TechnicalHelpOwner_OnSelectionChanged(
        object? sender,
        SelectionChangedEventArgs e)
    {
        CloseTechnicalHelp();
    }

    private void TechnicalHelpOwner_OnGeometryChanged(object? sender, EventArgs e)
    {
        CloseTechnicalHelp();
    }

    private void TechnicalHelpOwner_OnSizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        CloseTechnicalHelp();
    }

    private void TechnicalHelpOwner_OnDpiChanged(
        object? sender,
        DpiChangedEventArgs e)
    {
        CloseTechnicalHelp();
    }

    private readonly ObservableCollection<BackgroundTaskRow> _rows = [];
    private readonly CancellationTokenSource _remoteCancellation = new();
    private IReadOnlyList<BackgroundTaskView> _localSnapshot = [];
    private IReadOnlyList<BackgroundTaskView> _hostSnapshot = [];
    private IReadOnlyList<BackgroundTaskView> _latestSnapshot = [];
    private string _lastFilterTrace = string.Empty;
    private readonly Dictionary<string, (BackgroundTaskCategory Category, long Ordinal)> _arrivalOrder =
        new(StringComparer.Ordinal);
    private readonly BackgroundTaskHierarchy _hierarchy;

    internal BackgroundTasksDialog(
        BackgroundTaskScheduler scheduler,
        IReadOnlyList<BackgroundTaskView> initialSnapshot,
        Action<string, string> trace,
        string? initialSnapshotError = null)
    {
        _scheduler = scheduler;
        _trace = trace;
        // The hierarchy is created before any snapshot is applied, because ApplySnapshot relies on
        // it.
        _hierarchy = new BackgroundTaskHierarchy(trace);
        _openTimestamp = Stopwatch.GetTimestamp();
        _trace("BACKGROUND_TASK_CENTER_WINDOW_CREATE_START", Describe("xaml"));
        // Must run before ApplySnapshot, which reads StateFilter and SummaryText.
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);
        InitializeTechnicalHelp();
        TaskList.ItemsSource = _rows;
        if (!string.IsNullOrWhiteSpace(initialSnapshotError))
        {
            ProgressText.Text = LocalizationService.Get(
                "État initial indisponible; nouvelle lecture après affichage.");
        }
        _localSnapshot = initialSnapshot;
        // The first snapshot is shown right away. The host part stays empty until the first host
        // fetch.
        ApplySnapshot(initialSnapshot);
        // The timer is created here but started only after the first render, in
        // Window_OnContentRendered.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _refreshTimer.Tick += RefreshTimer_OnTick;
        _scheduler.TasksChanged += Scheduler_OnTasksChanged;
        Loaded += Window_OnLoaded;
        ContentRendered += Window_OnContentRendered;
        Closed += Window_OnClosed;
        _trace("BACKGROUND_TASK_CENTER_WINDOW_CREATE_COMPLETE", Describe("xaml_ready"));
    }

    /// <summary>
    /// Builds trace details such as "stage=loaded elapsed_ms=42.0 tasks=3 thread=1". The task count
    /// comes from the most recently applied snapshot.
    /// </summary>
    private string Describe(string stage)
    {
        return
            $"stage={stage} elapsed_ms={Stopwatch.GetElapsedTime(_openTimestamp).TotalMilliseconds:F1} " +
            $"tasks={_latestSnapshot.Count} thread={Environment.CurrentManagedThreadId}";
    }

    /// <summary>
    /// Runs only on the dispatcher thread. It orders the tasks, keeps a stable position for each
    /// task within its category, computes summary counts, applies the state filter to top-level
    /// tasks and their children, and then synchronizes rows and traces what appeared or
    /// disappeared.
    /// </summary>
    private void ApplySnapshot(IReadOnlyList<BackgroundTaskView> snapshot)
    {
        Dispatcher.VerifyAccess();
        IReadOnlyList<BackgroundTaskView> hierarchicalSnapshot = _hierarchy.Capture(snapshot);
        // Tasks that entered a group sort by that time. The others sort by finish time, or by
        // queue time when they have not finished. Ties are broken by GroupArrivalOrder.
        BackgroundTaskView[] ordered = hierarchicalSnapshot
            .OrderBy(task => task.GroupEnteredUtc == default
                ? task.FinishedUtc ?? task.QueuedUtc
                : task.GroupEnteredUtc)
            .ThenBy(task => task.GroupArrivalOrder)
            .ToArray();
        foreach (BackgroundTaskView task in ordered)
        {
            // A task keeps its ordinal while its category stays the same. Changing category gives
            // it a new, higher ordinal. For example, with A (Active, 1) and B (Pending, 2), when A
            // becomes Pending it gets 3 and is listed after B.
            if (!_arrivalOrder.TryGetValue(task.Id, out (BackgroundTaskCategory Category, long Ordinal) previous) ||
                previous.Category != task.Category)
            {
                _arrivalOrder[task.Id] = (task.Category, ++_nextArrivalOrder);
            }
        }
        HashSet<string> presentIds = [.. ordered.Select(task => task.Id)];
        // Removes ordinals of tasks that are no longer in the snapshot, so a returning id is
        // treated as newly arrived.
        foreach (string staleId in _arrivalOrder.Keys.Where(id => !presentIds.Contains(id)).ToArray())
        {
            _arrivalOrder.Remove(staleId);
        }
        // Groups tasks by the category enum order, and within each category by arrival ordinal.
        BackgroundTaskView[] manual = ordered
            .OrderBy(task => task.Category)
            .ThenBy(task => _arrivalOrder[task.Id].Ordinal)
            .ToArray();
        int active = manual.Count(item => item.Category == BackgroundTaskCategory.Active);
        int pending = manual.Count(item => item.Category == BackgroundTaskCategory.Pending);
        int paused = manual.Count(item => item.Category == BackgroundTaskCategory.Paused);
        int errors = manual.Count(item => item.Category == BackgroundTaskCategory.Error);
        // Warnings are matched on the state string, not on the category.
        int warnings = manual.Count(item => item.State == "CompletedWithWarnings");
        string summary = manual.Length == 0
            ? LocalizationService.Get("Aucune tâche importante.")
            : LocalizationService.Format(
                "{0} active(s)  •  {1} en attente  •  {2} en pause  •  {3} en erreur  •  {4} avec avertissements",
                active,
                pending,
                paused,
                errors,
                warnings);
        // An item without a string tag falls back to "All".
        string filter = (StateFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "All";

        // Filters children recursively. "Completed" keeps successful children, "Cancelled" keeps
        // cancelled ones, and every other filter keeps children that are operational or in the
        // Unknown category.
        BackgroundTaskView FilterChildren(BackgroundTaskView item) => item with
        {
            Children = item.Children
                .Where(child => filter == "Completed"
                    ? child.IsSuccessful
                    : filter == "Cancelled"
                        ? child.Category == BackgroundTaskCategory.Cancelled
                        : child.IsOperational || child.Category == BackgroundTaskCategory.Unknown)
                .Select(FilterChildren)
                .ToArray()
        };

        // "All" and any unrecognized tag keep only operational tasks.
        BackgroundTaskView[] visible = manual
            .Where(item => filter switch
            {
                "Active" => item.Category == BackgroundTaskCategory.Active,
                "Pending" => item.Category == BackgroundTaskCategory.Pending,
                "Paused" => item.Category == BackgroundTaskCategory.Paused,
                "Completed" => item.IsSuccessful,
                "Cancelled" => item.Category == BackgroundTaskCategory.Cancelled,
                "Failed" => item.Category == BackgroundTaskCategory.Error,
                _ => item.IsOperational
            })
            .Select(FilterChildren)
            .ToArray();
        // Both id sets are captured before SynchronizeRows changes _rows, so the added and removed
        // ids can be traced afterwards.
        HashSet<string> desiredIds = [.. visible.Select(item => item.Id)];
        HashSet<string> oldIds = [.. _rows.Select(item => item.Id)];
        if (filter != "All")
        {
            string filterTrace = $"filter={filter} hidden={manual.Length - visible.Length}";
            // Traces a filter only when its name or hidden count changes, so repeated timer
            // refreshes add no noise.
            if (_lastFilterTrace != filterTrace)
            {
                _lastFilterTrace = filterTrace;
                _trace("BACKGROUND_TASK_FILTERED", filterTrace);
            }
        }
        else
        {
            _lastFilterTrace = string.Empty;
        }
        BackgroundTaskRow.SynchronizeRows(
            _rows,
            visible,
            Dispatcher,
            _trace,
            _hierarchy.InvalidGroups);
        foreach (BackgroundTaskView item in visible.Where(item => !oldIds.Contains(item.Id)))
        {
            _trace("BACKGROUND_TASK_VISIBLE_IN_CENTER",
                $"id={item.Id} kind={item.Kind} state={item.State}");
        }
        foreach (string id in oldIds.Where(id => !desiredIds.Contains(id)))
        {
            _trace("BACKGROUND_TASK_REMOVED_FROM_CENTER", "id=" + id);
        }
        // Keeps the ordered but unfiltered list, whose count Describe reports.
        _latestSnapshot = manual;
        // Assigns the summary only when it differs, which avoids needless UI updates on each tick.
        if (SummaryText.Text != summary)
        {
            SummaryText.Text = summary;
        }
        _refreshFailureLogged = false;
    }

    private void RefreshTimer_OnTick(object? sender, EventArgs e)
    {
        RefreshSafely("timer");
        // The host fetch is not awaited. It catches its own failures, and the in-flight flag skips
        // a tick if the previous fetch has not finished.
        _ = RefreshHostSafelyAsync();
    }

    /// <summary>
    /// May be raised from any thread. The flag is cleared inside the queued callback before
    /// refreshing, so a change that arrives during a refresh queues another one. If posting to the
    /// dispatcher fails, the flag is cleared so later changes can queue again.
    /// </summary>
    private void Scheduler_OnTasksChanged()
    {
        if (_closed || Interlocked.Exchange(ref _localRefreshQueued, 1) != 0)
        {
            return;
        }

        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Interlocked.Exchange(ref _localRefreshQueued, 0);
                RefreshSafely("scheduler");
            }), DispatcherPriority.Background);
        }
        catch (InvalidOperationException)
        {
            Interlocked.Exchange(ref _localRefreshQueued, 0);
        }

    }

    private void RefreshSafely(string source)
    {
        // Calls made off the dispatcher thread or after close are ignored without error.
        if (_closed || !Dispatcher.CheckAccess())
        {
            return;
        }

        try
        {
            _localSnapshot = _scheduler.GetTasksSnapshot();
            // Local tasks always come before host tasks in the merged input.
            ApplySnapshot([.. _localSnapshot, .. _hostSnapshot]);
            if (source == "first_render")
            {
                _trace("BACKGROUND_TASK_CENTER_INITIAL_SNAPSHOT_COMPLETE",
                    Describe("first_render_refresh=ok"));
            }
        }
        catch (Exception error)
        {
            ReportRefreshFailure(source, error);
        }
    }

    private async Task RefreshHostSafelyAsync()
    {
        Dispatcher.VerifyAccess();
        // Re-entry is rejected while a fetch is pending.
        if (_closed || _remoteRefreshInFlight)
        {
            return;
        }

        _remoteRefreshInFlight = true;
        try
        {
            IReadOnlyList<BackgroundTaskView>? host =
                await LibraryHostTaskSnapshotClient.TryGetAsync(_remoteCancellation.Token);
            // The window may close during the await. The check is repeated inside the dispatcher
            // callback for the same reason.
            if (_closed)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                if (_closed)
                {
                    return;
                }

                bool available = host is not null;
                if (_hostAvailable != available)
                {
                    _hostAvailable = available;
                    _trace(
                        available
                            ? "BACKGROUND_TASK_REGISTERED"
                            : "BACKGROUND_TASK_NOT_REGISTERED",
                        "source=library-host-scheduler");
                }
                // An unavailable host is treated as an empty list, so its earlier tasks disappear
                // from the view.
                _hostSnapshot = host ?? [];
                ApplySnapshot([.. _localSnapshot, .. _hostSnapshot]);
            }, DispatcherPriority.Background);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Cancellation caused by closing lands here and is not traced, because _closed is
            // already set.
            if (!_closed)
            {
                _trace("BACKGROUND_TASK_CENTER_DELAYED_CALLBACK",
                    $"host_snapshot_failed exception={error}");
            }
        }
        finally
        {
            _remoteRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Reports only the first failure until the next successful apply. It stops the timer and keeps
    /// the last rows on screen.
    /// </summary>
    private void ReportRefreshFailure(string source, Exception error)
    {
        if (_refreshFailureLogged)
        {
            return;
        }
        _refreshFailureLogged = true;
        _refreshTimer.Stop();
        ProgressText.Text = LocalizationService.Get(
            "Actualisation en erreur; les dernières données restent visibles.");
        _trace("BACKGROUND_TASK_CENTER_DELAYED_CALLBACK",
            Describe($"refresh_failed source={source} exception={error}"));
        _trace("BACKGROUND_TASK_CENTER_FATAL_EXCEPTION",
            Describe($"refresh_failed source={source} exception={error}"));
    }

    private void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        _trace("BACKGROUND_TASK_CENTER_WINDOW_CREATE_COMPLETE", Describe("loaded"));
    }

    private void Window_OnContentRendered(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }
        _trace("BACKGROUND_TASK_CENTER_SHOW", Describe("content_rendered"));
        // The first-render refresh replaces the snapshot passed to the constructor and starts the
        // first host fetch.
        RefreshSafely("first_render");
        _ = RefreshHostSafelyAsync();
        // The timer starts only if the window is still open and that first refresh did not fail.
        if (!_closed && !_refreshFailureLogged)
        {
            _refreshTimer.Start();
        }
    }

    private void Window_OnClosed(object? sender, EventArgs e)
    {
        // The guard lets AbortOpen and the Closed event both call this without running cleanup
        // twice.
        if (_closed)
        {
            return;
        }
        _closed = true;
        DisposeTechnicalHelp();
        _scheduler.TasksChanged -= Scheduler_OnTasksChanged;
        // Cancelling before Dispose lets a pending host fetch end and the CTS be released. The
        // scheduler event is removed first so no new refresh can be queued.
        _remoteCancellation.Cancel();
        _refreshTimer.Stop();
        _refreshTimer.Tick -= RefreshTimer_OnTick;
        Loaded -= Window_OnLoaded;
        ContentRendered -= Window_OnContentRendered;
        Closed -= Window_OnClosed;
        _remoteCancellation.Dispose();
        _trace("BACKGROUND_TASK_CENTER_CLEANUP", Describe("closed"));
    }

    /// <summary>
    /// Can be called from any thread. It marshals itself synchronously onto the dispatcher and then
    /// runs the same cleanup as a normal close.
    /// </summary>
    internal void AbortOpen(Exception error)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AbortOpen(error));
            return;
        }
        _trace("BACKGROUND_TASK_CENTER_CLEANUP", Describe($"open_abort exception={error}"));
        Window_OnClosed(this, EventArgs.Empty);
        if (IsVisible)
        {
            // Closes the window only when it is visible. The Closed handler has already been
            // detached, so cleanup does not run again.
            Close();
        }
    }

    private void StateFilter_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check skips selection changes raised before the named list field is assigned,
        // such as those during InitializeComponent.
        if (TaskList is not null && Dispatcher.CheckAccess())
        {
            try
            {
                ApplySnapshot([.. _localSnapshot, .. _hostSnapshot]);
            }
            catch (Exception error)
            {
                ReportRefreshFailure("filter", error);
            }
        }
    }

    private void Pause_OnClick(object sender, RoutedEventArgs e) => Apply(sender, _scheduler.RequestTaskPause);
    private void ForceStart_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shows feedback for the force-start result. The list is refreshed even when the
            // button carries no task id.
            if (sender is Button button && button.Tag is string taskId)
            {
                TaskActionFeedback.Text = BackgroundTaskDisplay.ForceStartMessage(
                    _scheduler.ForceStart(taskId));
            }
            RefreshSafely("force_start");
        }
        catch (Exception error)
        {
            ReportRefreshFailure("force_start", error);
        }
    }

    private void Resume_OnClick(object sender, RoutedEventArgs e) => Apply(sender, _scheduler.RequestTaskResume);
    private void Cancel_OnClick(object sender, RoutedEventArgs e) => Apply(sender, _scheduler.RequestTaskCancel);
    private void Retry_OnClick(object sender, RoutedEventArgs e) => Apply(sender, _scheduler.RequestTaskRetry);
    /// <summary>
    /// Shared by the pause, resume, cancel and retry buttons. The task id comes from the button
    /// Tag, the action's bool result is not used, and a local refresh follows so the new state
    /// shows at once.
    /// </summary>
    private void Apply(object sender, Func<string, bool> action)
    {
        try
        {
            if (sender is Button button && button.Tag is string taskId)
            {
                action(taskId);
            }
            RefreshSafely("action");
        }
        catch (Exception error)
        {
            ReportRefreshFailure("task_action", error);
        }
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove is called only while the left button is pressed, which is what it requires.
            DragMove();
        }
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape first closes an open help popup. A second press closes the window.
            if (TechnicalHelpPopup.IsOpen)
            {
                CloseTechnicalHelp();
            }
            else
            {
                Close();
            }
            e.Handled = true;
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
