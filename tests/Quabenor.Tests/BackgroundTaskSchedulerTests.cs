using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public class BackgroundTaskSchedulerTests
{
    [Fact]
    public async Task Waiting_work_starts_by_priority_then_arrival()
    {
        var scheduler = new BackgroundTaskScheduler();
        using var gate = new ManualResetEventSlim();
        var blocker = scheduler.Schedule("sql.block", BackgroundWorkPriority.Maintenance, BackgroundResource.Sql, _ => gate.Wait());
        var order = new List<string>();
        var queued = new[]
        {
            scheduler.Schedule("sql.maintenance", BackgroundWorkPriority.Maintenance, BackgroundResource.Sql, _ => { lock (order) order.Add("maintenance"); }),
            scheduler.Schedule("sql.sync-1", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql, _ => { lock (order) order.Add("sync-1"); }),
            scheduler.Schedule("sql.visible", BackgroundWorkPriority.Visible, BackgroundResource.Sql, _ => { lock (order) order.Add("visible"); }),
            scheduler.Schedule("sql.sync-2", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Sql, _ => { lock (order) order.Add("sync-2"); }),
        };
        Assert.Equal(4, scheduler.GetTasksSnapshot().Count(view => view.State == "Pending"));

        gate.Set();
        await Task.WhenAll([blocker, .. queued]);

        Assert.Equal(new[] { "visible", "sync-1", "sync-2", "maintenance" }, order);
    }

    [Fact]
    public async Task Cancelled_waiting_work_never_runs_and_running_work_sees_the_cancel()
    {
        var scheduler = new BackgroundTaskScheduler();
        using var started = new ManualResetEventSlim();
        var running = scheduler.Schedule("disk.long", BackgroundWorkPriority.Offscreen, BackgroundResource.Playback, token =>
        {
            started.Set();
            token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            token.ThrowIfCancellationRequested();
        });
        var second = scheduler.Schedule("disk.long-2", BackgroundWorkPriority.Offscreen, BackgroundResource.Playback, token => token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
        using var cancellation = new CancellationTokenSource();
        var ran = false;
        var waiting = scheduler.Schedule("disk.waiting", BackgroundWorkPriority.Offscreen, BackgroundResource.Playback, _ => ran = true, cancellationToken: cancellation.Token);
        started.Wait(TimeSpan.FromSeconds(5));

        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        Assert.DoesNotContain(scheduler.GetTasksSnapshot(), view => view.Kind == "disk.waiting");

        var runningId = scheduler.GetTasksSnapshot().First(view => view.Kind == "disk.long").Id;
        Assert.True(scheduler.RequestTaskCancel(runningId));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        Assert.True(scheduler.RequestTaskCancel(scheduler.GetTasksSnapshot().First(view => view.Kind == "disk.long-2").Id));
        await second;
        Assert.False(ran);
    }

    [Fact]
    public async Task Operation_lists_its_work_on_the_TASKS_line_and_answers_the_task_centre()
    {
        var scheduler = new BackgroundTaskScheduler();
        var paused = false;
        var operation = scheduler.BeginOperation("sync:1", "tmdb.synchronization", "Synchronisation", BackgroundWorkPriority.UserSynchronization,
            onPause: () => paused = true, element: BackgroundTaskElementResolver.Library("1", "Films"));
        using var gate = new ManualResetEventSlim();
        using var started = new ManualResetEventSlim();
        Task work;
        using (operation.EnterScope())
            work = scheduler.Schedule("worker.sync-thumbnails", BackgroundWorkPriority.UserSynchronization, BackgroundResource.Image, _ => { started.Set(); gate.Wait(); });
        started.Wait(TimeSpan.FromSeconds(5));
        operation.Report("Vérification", 3, 10);

        // The worker prints the snapshot on its TASKS lines and the app reads it back.
        var line = System.Text.Json.JsonSerializer.Serialize(scheduler.GetTasksSnapshot());
        var view = Assert.Single(System.Text.Json.JsonSerializer.Deserialize<BackgroundTaskView[]>(line)!);
        Assert.Equal(("sync:1", "Running", "Vérification", 3L, 10L), (view.Id, view.State, view.Stage, view.Completed, view.Total));
        Assert.Equal("worker.sync-thumbnails", Assert.Single(view.Children).Kind);
        Assert.True(scheduler.RequestTaskPause("sync:1"));
        Assert.True(paused);
        Assert.False(scheduler.RequestTaskRetry("sync:1"));

        gate.Set();
        await work;
        operation.Warn("2 élément(s) à reprendre");
        operation.Complete();
        view = Assert.Single(scheduler.GetTasksSnapshot());
        Assert.Equal("CompletedWithWarnings", view.State);
        Assert.Empty(view.Children);
    }
}
