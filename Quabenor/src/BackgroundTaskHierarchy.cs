/*
 * Turns a nested snapshot of background tasks into a checked task tree for display. Capture
 * flattens the snapshot depth-first into a map keyed by task id, with each entry normalized by
 * Normalize. It then rebuilds parent links from each task's ParentTaskId rather than from where
 * the task was nested. Broken, looping or conflicting links are cut, and each one is reported
 * through Invalid. InvalidGroups is reset on each Capture, but the set of already-reported
 * problems lasts for the life of the instance.
 */
using FusePlayer.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FusePlayer;

internal sealed class BackgroundTaskHierarchy
{
    private readonly Action<string, string> _trace;
    private const int MaximumTasks = 4000;
    private const int MaximumDepth = 16;

    /// <summary>
    /// Keys of the form "parent|child|reason", so each problem is traced once per instance across
    /// all captures.
    /// </summary>
    private readonly HashSet<string> _reported;
    public BackgroundTaskHierarchy(Action<string, string> trace)
    {
        _trace = trace;
        _reported = new HashSet<string>(StringComparer.Ordinal);
        InvalidGroups = new HashSet<string>(StringComparer.Ordinal);
    }
    /// <summary>
    /// Ids of groups found invalid in the most recent Capture; only Invalid calls with disable set
    /// add to it.
    /// </summary>
    internal HashSet<string> InvalidGroups { get; }
    internal IReadOnlyList<BackgroundTaskView> Capture(IReadOnlyList<BackgroundTaskView> snapshot)
    {
        InvalidGroups.Clear();
        var nodes = new Dictionary<string, BackgroundTaskView>(StringComparer.Ordinal);
        var identityConflicts = new HashSet<string>(StringComparer.Ordinal);
        var queue = new HashSet<BackgroundTaskView>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<(BackgroundTaskView Task, string? ContainerParent, int Depth)>();
        // Only the first 200 roots are used. Pushing them in reverse makes the first root pop
        // first, and a null snapshot counts as empty.
        foreach (var node in (snapshot ?? Array.Empty<BackgroundTaskView>()).Take(200).Reverse()) pending.Push((node, null, 0));
        var consumed = 0;
        while (pending.TryPop(out var item))
        {
            // Stops the whole walk after 4000 popped items, so any entries still on the stack are
            // dropped.
            if (++consumed > MaximumTasks) { Invalid(item.ContainerParent, item.Task?.Id, "snapshot_limit", disable: true); break; }
            var task = item.Task;
            if (task is null || string.IsNullOrWhiteSpace(task.Id)) { Invalid(item.ContainerParent, task?.Id, "missing_task_id"); continue; }
            // Reports a child whose own ParentTaskId disagrees with the task it was nested under;
            // the task is still kept.
            if (item.ContainerParent is not null && task.ParentTaskId != item.ContainerParent)
                Invalid(item.ContainerParent, task.Id, "container_parent_mismatch");
            // The same id seen with two different parents is flagged and later detached to the
            // root level.
            if (nodes.TryGetValue(task.Id, out var previous) && previous.ParentTaskId != task.ParentTaskId)
            {
                Invalid(previous.ParentTaskId, task.Id, "multiple_parents");
                Invalid(task.ParentTaskId, task.Id, "multiple_parents");
                identityConflicts.Add(task.Id);
            }
            // The later occurrence of an id replaces the earlier one.
            nodes[task.Id] = Normalize(task);
            // The set compares by reference, so a task object reached a second time is not
            // expanded again, which stops reference loops.
            if (!queue.Add(task)) continue;
            if (item.Depth >= MaximumDepth)
            {
                // Tasks at depth 16 keep their entry, but their children are dropped and reported.
                if (task.Children?.Count > 0) Invalid(task.Id, null, "depth_limit", disable: true);
                continue;
            }
            // Children are pushed in reverse so the first child pops first, keeping document
            // order.
            try { var children = (task.Children ?? Array.Empty<BackgroundTaskView>()).ToArray(); for (var i = children.Length - 1; i >= 0; i--) pending.Push((children[i], task.Id, item.Depth + 1)); }
            catch (Exception error) { Invalid(task.Id, null, "children_snapshot_failed", error: error, disable: true); }
        }
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var task in nodes.Values)
        {
            var parent = task.ParentTaskId;
            if (parent == task.Id || identityConflicts.Contains(task.Id))
            { Invalid(task.Id, task.Id, parent == task.Id ? "self_parent" : "conflicting_identity", disable: true); parent = null; }
            else if (parent is not null && !nodes.ContainsKey(parent))
            { Invalid(parent, task.Id, "parent_not_in_snapshot", disable: false); parent = null; }
            parents[task.Id] = parent;
        }
        var acyclic = new HashSet<string>(StringComparer.Ordinal);
        // Follows each parent chain until it ends or reaches a node already proven acyclic.
        // Example: A→B and B→A gives path [A,B], then A repeats at index 0, so both lose their
        // parent and become roots.
        foreach (var start in nodes.Keys)
        {
            var path = new List<string>();
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            string? cursor = start;
            while (cursor is not null && !acyclic.Contains(cursor))
            {
                if (index.TryGetValue(cursor, out var first))
                {
                    foreach (var id in path.Skip(first))
                    {
                        Invalid(id, parents[id], "parent_cycle", disable: true);
                        parents[id] = null;
                    }
                    break;
                }
                index[cursor] = path.Count;
                path.Add(cursor);
                cursor = parents[cursor];
            }
            acyclic.UnionWith(path);
        }
        // Copies the keys first so entries can be reassigned inside the loop.
        foreach (var id in parents.Keys.ToArray())
        {
            var parent = parents[id];
            // A task that is still active, queued or waiting is lifted to the root level when its
            // parent has finished.
            if (parent is not null && nodes[parent].IsFinal && nodes[id].Category is BackgroundTaskCategory.Active or BackgroundTaskCategory.Queued or BackgroundTaskCategory.Waiting)
              parents[id] = null;
        }
        // Groups child tasks under their parent id, sorted oldest-queued first.
        var childrenByParent = parents.Where(pair => pair.Value is not null)
            .GroupBy(pair => pair.Value!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(pair => nodes[pair.Key]).OrderBy(child => child.QueuedUtc).ToArray(), StringComparer.Ordinal);
        // Rebuilds each subtree from the parent map, not from the original nesting.
        BackgroundTaskView Render(BackgroundTaskView parent, int depth)
        {
            if (!childrenByParent.TryGetValue(parent.Id, out var rawChildren)) return parent;
            if (depth >= MaximumDepth) { Invalid(parent.Id, null, "render_depth_limit", disable: true); return parent; }
            // Under a finished parent, only finished or error children are shown.
            var children = rawChildren.Where(child => !parent.IsFinal || child.IsFinal || child.Category == BackgroundTaskCategory.Error).Select(child => Render(child, depth + 1)).ToArray();
            // Picks the active step in this order: a running child named after the parent's Stage,
            // then a running Required child, then any running child.
            var active = children.FirstOrDefault(child => child.State == "Running" && child.Name == parent.Stage)
                ?? children.FirstOrDefault(child => child.State == "Running" && child.Role == "Required")
                ?? children.FirstOrDefault(child => child.State == "Running");
            // A child is marked as the active step only when the parent is Active and none of the
            // child's own children is Active.
            return parent with { Children = children.Select(child => child with { IsActiveStep = parent.Category is BackgroundTaskCategory.Active && child.Id == active?.Id && !child.Children.Any(step => step.Category == BackgroundTaskCategory.Active) }).ToArray() };
        }
        // Tasks with no parent after all the cuts become the roots.
        return nodes.Values.Where(task => parents[task.Id] is null).Select(task => Render(task, 0)).ToArray();
    }
    private static BackgroundTaskView Normalize(BackgroundTaskView task)
    {
        // A missing queue time, or one more than a day in the future, becomes the current time.
        var queued = task.QueuedUtc == default || task.QueuedUtc > DateTime.UtcNow.AddDays(1) ? DateTime.UtcNow : task.QueuedUtc;
        // Start and finish times that come before the time they follow are cleared; for example, a
        // finish before the start becomes null.
        var started = task.StartedUtc is { } startedUtc && startedUtc >= queued ? startedUtc : (DateTime?)null;
        var finished = task.FinishedUtc is { } finishedUtc && finishedUtc >= (started ?? queued) ? finishedUtc : (DateTime?)null;
        var kind = task.Kind ?? string.Empty;
        // A negative Total becomes null. Completed is then clamped: with Total 10, Completed 15
        // becomes 10, and with no Total, -3 becomes 0.
        var total = task.Total is < 0 ? null : task.Total;
        return task with
        {
            Name = string.IsNullOrWhiteSpace(task.Name) || task.Name == kind ? BackgroundTaskScheduler.FriendlyName(kind) : task.Name,
            Kind = kind,
            State = string.IsNullOrWhiteSpace(task.State) ? "Unknown" : task.State,
            Priority = string.IsNullOrWhiteSpace(task.Priority) ? "Priorité inconnue" : task.Priority,
            Stage = task.Stage ?? string.Empty,
            CurrentItem = BackgroundTaskElementResolver.Display(kind, task.Element, task.CurrentItem),
            Completed = total is { } count ? Math.Clamp(task.Completed ?? 0, 0, count) : Math.Max(0, task.Completed ?? 0),
            Total = total,
            QueuedUtc = queued,
            StartedUtc = started,
            FinishedUtc = finished,
            Error = task.Error ?? string.Empty,
            WaitReason = task.WaitReason ?? string.Empty,
            Unit = string.IsNullOrWhiteSpace(task.Unit) ? "éléments" : task.Unit,
            Children = Array.Empty<BackgroundTaskView>()
        };
    }
    /// <summary>
    /// With disable set, records the parent id in InvalidGroups, then traces the problem once per
    /// key. Any exception thrown by the trace callback is swallowed.
    /// </summary>
    private void Invalid(string? parent, string? child, string reason, Exception? error = null, bool disable = true)
    {
        if (disable && parent is not null) InvalidGroups.Add(parent);
        var key = $"{parent}|{child}|{reason}";
        if (!_reported.Add(key)) return;
        try { _trace("TASK_GROUP_RELATION_INVALID", $"parent={parent} child={child} reason={reason} thread={Environment.CurrentManagedThreadId} exception={error}"); }
        catch { }
    }
}
