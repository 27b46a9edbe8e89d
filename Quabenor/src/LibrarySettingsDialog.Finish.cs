using System;
using System.Linq;
using System.Threading;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    /// <summary>
    /// The performance list shows the events traced since the session started, read again every
    /// timer tick while the dialog is open.
    /// </summary>
    private void InitializePerformanceEditor()
    {
        PerformanceEventsList.ItemsSource = _performanceRows;
        PerformanceEventsList.SelectionChanged += (_, _) => UpdatePerformanceEventSelection();
        _performanceEventDetailsButton.Click += (_, _) => TogglePerformanceEventDetails();
        _performanceEventCopyButton.Click += (_, _) => CopySelectedPerformanceEvent();
        var reading = false;
        async void Refresh()
        {
            // One read at a time: a tick during a read is skipped.
            if (reading) return;
            reading = true;
            try
            {
                var queue = ReadQueueSnapshot();
                var snapshot = await BackgroundTaskScheduler.Shared.Schedule(
                    "performance.read", BackgroundWorkPriority.Visible, BackgroundResource.Disk,
                    token => PerformanceDiagnosticsService.Read("Session", queue, token));
                if (IsLoaded)
                    UpdatePerformanceEventRows(snapshot.Events.ToArray());
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                reading = false;
            }
        }
        _performanceTimer.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            Refresh();
            _performanceTimer.Start();
        };
        Closed += (_, _) => _performanceTimer.Stop();
    }

    /// <summary>
    /// Pending work by priority, running and cancelled counts and the oldest wait, from the
    /// scheduler's task list.
    /// </summary>
    private static BackgroundQueueSnapshot ReadQueueSnapshot()
    {
        var tasks = BackgroundTaskScheduler.Shared.GetTasksSnapshot();
        var pending = tasks.Where(task => task.State == "Pending").ToArray();
        var now = DateTime.UtcNow;
        return new BackgroundQueueSnapshot(
            pending.GroupBy(task => Enum.TryParse<BackgroundWorkPriority>(task.Priority, out var priority) ? priority : default)
                .ToDictionary(group => group.Key, group => group.Count()),
            tasks.Count(task => task.State == "Running"),
            pending.Length == 0 ? 0 : pending.Max(task => (now - task.QueuedUtc).TotalMilliseconds),
            tasks.Count(task => task.State == "Cancelled"),
            0);
    }

    /// <summary>
    /// Like PersistSession, writes nothing during or after a backup restoration: the dialog closes
    /// when the application exits after a restore, and its draft is the value from before it.
    /// </summary>
    private void PersistNavigationHistoryRetention()
    {
        if (QuabenorBackupService.RestorationInProgress || QuabenorBackupService.RestorationAppliedThisProcess) return;
        new SessionStore().SaveNavigationHistoryRetention(_navigationHistoryRetentionDraft);
    }
}
