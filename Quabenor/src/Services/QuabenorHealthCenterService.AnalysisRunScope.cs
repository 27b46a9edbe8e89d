namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// What one run of an analysis hands to the task centre: its pause, resume, cancel and retry
    /// answers, its progress, and how to find its own task among the scheduler's operations.
    /// </summary>
    private sealed class AnalysisRunScope
    {
        public QuabenorHealthCenterService _service;
        public AnalysisJob job;
        public BackgroundTaskScheduler.OperationHandle? operation;

        /// <summary>Pausing stops the running scan through its token; the checkpoint stays.</summary>
        internal void Pause() => _service.InterruptAnalysis(job);

        internal void Resume() => _service.ExecuteAnalysis(job);

        /// <summary>A running scan is cancelled through its token; an idle one loses its checkpoint.</summary>
        internal void Cancel() => _service.InterruptAnalysis(job);

        internal void Retry() => _service.ExecuteAnalysis(job);

        internal void ReportProgress(QuabenorHealthScanProgress value)
        {
            _service._scheduler.ReportCurrentWork(value.Stage, value.Completed, value.Total, "éléments");
            operation?.Report(value.Stage, value.Completed, value.Total);
        }

        internal bool IsCurrentTask(BackgroundTaskView task) => task.Id == job.Checkpoint.TaskId;
    }
}
