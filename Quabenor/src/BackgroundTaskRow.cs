/*
 * Wraps one background-task view record as a bindable row with a tree of child rows, all touched
 * only on the dispatcher's thread. SynchronizeRows reconciles an observable row list against a
 * fresh list of views in place: it creates rows, moves them by Id and calls Update on each. Update
 * in turn reconciles the row's own children before choosing which property notifications to raise.
 * A failure while updating or expanding a row is caught and turned into a per-row render error.
 * That error collapses the row, blocks expansion, replaces its error text and is written to the
 * trace callback along with the sibling states.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using FusePlayer.Services;

namespace FusePlayer;

internal sealed class BackgroundTaskRow : INotifyPropertyChanged
{
    private readonly ObservableCollection<BackgroundTaskRow> _children = [];
    private BackgroundTaskView _view;
    /// <summary>
    /// Empty means no render failure; once ReportRenderFailure sets it, it stays set, as nothing in
    /// the class clears it.
    /// </summary>
    private string _renderError = string.Empty;
    /// <summary>
    /// Last DurationText and StateLabel seen, seeded in the constructor, so Update can raise narrow
    /// notifications when only these texts change.
    /// </summary>
    private string _lastDuration;
    private string _lastStateLabel;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string, string> _trace;
    private readonly BackgroundTaskRow? _parent;
    private bool _isExpanded;
    /// <summary>
    /// True while this row's Id is in the invalidGroups set passed to the latest Update; it blocks
    /// expansion and is exposed as HasHierarchyError.
    /// </summary>
    private bool _expansionInvalid;
    /// <summary>
    /// Created lazily on first read of TechnicalFields; until then SynchronizeTechnicalFields does
    /// nothing.
    /// </summary>
    private ObservableCollection<BackgroundTaskTechnicalField>? _technicalFields;
    private ReadOnlyObservableCollection<BackgroundTaskTechnicalField>? _technicalFieldsView;
    internal BackgroundTaskRow(BackgroundTaskView view, Dispatcher dispatcher, Action<string, string> trace, BackgroundTaskRow? parent = null)
    {
        _view = view;
        _lastDuration = view.DurationText;
        _lastStateLabel = view.StateLabel;
        _dispatcher = dispatcher;
        _trace = trace;
        _parent = parent;
        Children = new ReadOnlyObservableCollection<BackgroundTaskRow>(_children);
    }
    public string Id => _view.Id;
    public string? ParentId => _view.ParentTaskId;
    public string Name => BackgroundTaskDisplay.Name(_view);
    public string State => _view.State;
    public BackgroundTaskCategory Category => _view.Category;
    public string StateLabel => BackgroundTaskDisplay.State(_view);
    public string Priority => LocalizationService.Get(_view.Priority);
    public string Stage => BackgroundTaskDisplay.Stage(_view);
    public string DurationText => BackgroundTaskDisplay.Duration(_view);
    public string ProgressText => BackgroundTaskDisplay.Progress(_view);
    /// <summary>
    /// A render failure replaces the view's own error with a fixed localized message, while the
    /// full exception text is passed to the technical field catalog.
    /// </summary>
    public string Error => _renderError.Length == 0
        ? BackgroundTaskDisplay.Error(_view)
        : LocalizationService.Get("Sous-tâche indisponible. Voir les diagnostics.");
    public double Percentage => _view.Percentage;
    public bool IsIndeterminate => _view.IsIndeterminate;
    public bool ShowProgress => _view.ShowProgress;
    public bool HasStage => _view.HasStage;
    public bool HasError => _renderError.Length > 0 || _view.HasError;
    public bool HasChildren => _children.Count > 0;
    public bool CanExpand => HasChildren && !_expansionInvalid && _renderError.Length == 0;
    public bool HasHierarchyError => _expansionInvalid;
    /// <summary>
    /// A request to expand a row that cannot expand is coerced to false. The field is set before
    /// tracing and notifying, so a handler exception lands in ReportRenderFailure, which collapses
    /// the row again and records the error.
    /// </summary>
    public bool IsExpanded { get => _isExpanded; set { _dispatcher.VerifyAccess(); value &= CanExpand; if (_isExpanded == value) { return; } _isExpanded = value; try { Trace(value ? "TASK_GROUP_EXPAND_CLICK" : "TASK_GROUP_COLLAPSE_CLICK", DescribeChildren()); if (value) { Trace("TASK_GROUP_CHILDREN_SNAPSHOT", DescribeChildren()); } PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded))); } catch (Exception error) when (error is not OutOfMemoryException) { ReportRenderFailure(error); } } }
    public ReadOnlyObservableCollection<BackgroundTaskTechnicalField> TechnicalFields { get { _dispatcher.VerifyAccess(); if (_technicalFields is null) { _technicalFields = []; _technicalFieldsView = new ReadOnlyObservableCollection<BackgroundTaskTechnicalField>(_technicalFields); SynchronizeTechnicalFields(); } return _technicalFieldsView!; } }
    /// <summary>
    /// Aligns the field list to the catalog order in place, keeping existing field objects: fields
    /// [a,b,c] with catalog [b,c] moves b to 0 giving [b,a,c], moves c to 1 giving [b,c,a], then
    /// trims a.
    /// </summary>
    private void SynchronizeTechnicalFields()
    {
        if (_technicalFields is null) { return; }
        var index = 0;
        foreach (var (id, raw) in BackgroundTaskTechnicalFieldCatalog.Read(_view, _renderError))
        {
            var value = BackgroundTaskDisplay.TechnicalValue(_view, id, raw);
            if (index >= _technicalFields.Count || _technicalFields[index].Id != id)
            {
                var existing = _technicalFields.FirstOrDefault(field => field.Id == id);
                if (existing is null) { _technicalFields.Insert(index, new BackgroundTaskTechnicalField(id, value)); }
                else { _technicalFields.Move(_technicalFields.IndexOf(existing), index); }
            }
            _technicalFields[index++].Update(value);
        }
        while (_technicalFields.Count > index) { _technicalFields.RemoveAt(_technicalFields.Count - 1); }
    }
    /// <summary>
    /// Only the PostSyncMaintenance role gets a hint; any other role yields the empty string, which
    /// HasRoleHint reads as no hint.
    /// </summary>
    public string RoleHint => _view.Role == "PostSyncMaintenance" ? LocalizationService.Get("Optimisation secondaire, non obligatoire") : string.Empty;
    public bool HasRoleHint => RoleHint.Length > 0;
    public bool CanPause => _view.CanPause;
    public bool CanForceStart => _view.CanForceStart;
    public bool IsActiveStep => _view.IsActiveStep;
    public bool CanCancel => _view.CanCancel;
    public bool CanResume => _view.CanResume;
    public bool CanRetry => _view.CanRetry;
    public ReadOnlyObservableCollection<BackgroundTaskRow> Children { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    internal string DescribeChildren()
    {
        _dispatcher.VerifyAccess();
        // Snapshot of the children so the description is built from one fixed list.
        var rows = _children.ToArray();
        return $"parent={Id} parent_state={State} children={rows.Length} " +
            $"child_states=[{string.Join(",", rows.Select(child => child.Id + ":" + child.State))}] " +
            $"thread={Environment.CurrentManagedThreadId}";
    }
    internal void Trace(string name, string detail)
    {
        // Exceptions from the trace sink are swallowed so logging cannot break rendering or the
        // failure path.
        try { _trace(name, detail); } catch { }
    }
    internal void ReportRenderFailure(Exception error)
    {
        _dispatcher.VerifyAccess();
        _renderError = error.ToString();
        SynchronizeTechnicalFields();
        // Collapsed directly, without its own IsExpanded event; the empty-name notification below
        // refreshes every binding, IsExpanded included.
        _isExpanded = false;
        Trace("TASK_GROUP_EXPAND_FAILED",
#pragma warning disable IDE0071
            DescribeRender() + $" exception={error} inner_exception={error.InnerException}");
#pragma warning restore IDE0071
        // A handler throwing here is only traced rather than passed back into ReportRenderFailure.
        try { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); }
        catch (Exception notificationError) when (notificationError is not OutOfMemoryException)
        {
            Trace("TASK_GROUP_EXPAND_FAILED", $"parent={ParentId} child={Id} notification_exception={notificationError}");
        }
    }
    internal string DescribeRender()
    {
        // Uses the parent's child summary when there is a parent, so the trace shows the sibling
        // states around the failing row.
        return (_parent?.DescribeChildren() ?? DescribeChildren()) + $" rendered_child={Id} rendered_state={State}";
    }
    public void Update(BackgroundTaskView next, IReadOnlySet<string> invalidGroups)
    {
        _dispatcher.VerifyAccess();
        var previousCount = _children.Count;
        // Children are reconciled first so the child count compared below is the new one.
        SynchronizeRows(_children, next.Children, _dispatcher, _trace, invalidGroups, this);
        var durationChanged = _lastDuration != next.DurationText;
        var stateChanged = _lastStateLabel != next.StateLabel;
        var groupRecoveryChanged = invalidGroups.Contains(next.Id);
        // Compares the views with Children made equal, so edits inside the child list alone do not
        // count. A change in child count or in the invalid-group flag, compared before it is
        // overwritten, does count.
        var contentChanged = (_view with { Children = next.Children }) != next || previousCount != _children.Count || _expansionInvalid != groupRecoveryChanged;
        _view = next;
        if (contentChanged) { SynchronizeTechnicalFields(); }
        _expansionInvalid = groupRecoveryChanged;
        // A row that lost its children or became an invalid group is collapsed and notified even
        // if nothing else changed.
        if (!CanExpand && _isExpanded) { _isExpanded = false; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded))); }
        _lastDuration = next.DurationText;
        _lastStateLabel = next.StateLabel;
        // An empty property name refreshes every binding, so the narrower DurationText and
        // StateLabel events are skipped.
        if (contentChanged) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); return; }
        if (durationChanged) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText))); }
        if (stateChanged) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateLabel))); }
    }
    internal static void SynchronizeRows(ObservableCollection<BackgroundTaskRow> rows, IReadOnlyList<BackgroundTaskView> views, Dispatcher dispatcher, Action<string, string> trace, IReadOnlySet<string> invalidGroups, BackgroundTaskRow? parent = null)
    {
        dispatcher.VerifyAccess();
        // Ordinal Id set of the incoming views; rows whose Id is absent are removed walking
        // backwards so the loop indices stay valid.
        var identifiers = views.Select(view => view.Id).ToHashSet(StringComparer.Ordinal);
        for (var index = rows.Count - 1; index >= 0; index--) { if (!identifiers.Contains(rows[index].Id)) { var removed = rows[index]; rows.RemoveAt(index); parent?.Trace("TASK_GROUP_CHILD_REMOVED", $"parent={parent.Id} child={removed.Id} state={removed.State}"); } }
        // Rows whose category differs from their view's are moved to the view's index first.
        // Forward moves go in descending target order and only to an index already inside the
        // list; backward moves follow in ascending order.
        var categoryMismatches = views.Select((view, index) => (View: view, Index: index)).Where(item => rows.Any(row => row.Id == item.View.Id && row.Category != item.View.Category)).ToArray();
        foreach (var item in categoryMismatches.OrderByDescending(item => item.Index))
        {
            var row = rows.First(row => row.Id == item.View.Id);
            var oldIndex = rows.IndexOf(row);
            if (oldIndex < item.Index && item.Index < rows.Count) { rows.Move(oldIndex, item.Index); }
        }
        foreach (var item in categoryMismatches.OrderBy(item => item.Index))
        {
            var row = rows.First(row => row.Id == item.View.Id);
            var oldIndex = rows.IndexOf(row);
            if (oldIndex > item.Index) { rows.Move(oldIndex, item.Index); }
        }
        for (var index = 0; index < views.Count; index++)
        {
            var view = views[index]; var source = -1;
            // The search starts at index, so a row already placed earlier is never reused; a view
            // Id appearing twice gets a second, new row.
            for (var candidate = index; candidate < rows.Count; candidate++) { if (rows[candidate].Id == view.Id) { source = candidate; break; } }
            if (source < 0) { rows.Insert(index, new BackgroundTaskRow(view, dispatcher, trace, parent)); parent?.Trace("TASK_GROUP_CHILD_ADDED", $"parent={parent.Id} child={view.Id} state={view.State}"); }
            else if (source != index) { rows.Move(source, index); }
            // A failing child update is contained on that child row, so the rest of the list still
            // reconciles.
            try { rows[index].Update(view, invalidGroups); }
            catch (Exception error) when (error is not OutOfMemoryException) { rows[index].ReportRenderFailure(error); }
        }
        // Drops leftovers such as duplicate rows: rows [A,A] against views [A] keep the first A
        // and remove the second here.
        while (rows.Count > views.Count) { rows.RemoveAt(rows.Count - 1); }
    }
}
