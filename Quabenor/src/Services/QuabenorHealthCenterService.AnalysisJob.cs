/*
 * Keeps the state of one analysis run inside the partial service: AnalysisJob bundles the
 * checkpoint, the libraries to scan, cancellation and the running task, counters and per-stage
 * totals, while AnalysisProgress turns a delegate into an IProgress sink.
 */
using Microsoft.Data.Sqlite;
using FusePlayer.Models;
using System.Text.Json;
using System.Windows;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    private sealed class AnalysisJob
    {
        public AnalysisCheckpoint Checkpoint;
        /// <summary>
        /// Only Libraries and PlaylistsHidden are readonly and fixed by the constructor; every
        /// other field can be reassigned.
        /// </summary>
        public readonly IReadOnlyList<MediaLibraryData> Libraries;
        public readonly bool PlaylistsHidden;
        public CancellationTokenSource? Cancellation;
        public Task? Execution;
        public bool ForceRefresh;
        public AnalysisJournal? Journal;
        public DiagnosticContext? Context;
        public int MediaCount;
        public Dictionary<string, string> FileSources;
        public long ActorGeneration;
        public long MediaGeneration;
        public int FileGeneration;
        public DateTime SourceCapturedUtc;
        public Dictionary<string, int> StageTotals;

        /// <summary>
        /// Both dictionaries start empty, so a new job never has null FileSources or StageTotals.
        /// </summary>
        public AnalysisJob(AnalysisCheckpoint checkpoint, IReadOnlyList<MediaLibraryData> libraries, bool playlistsHidden)
        {
            Checkpoint = checkpoint;
            Libraries = libraries;
            PlaylistsHidden = playlistsHidden;
            FileSources = new Dictionary<string, string>();
            StageTotals = new Dictionary<string, int>();
        }
    }

    private sealed class AnalysisProgress : IProgress<QuabenorHealthScanProgress>
    {
        private readonly Action<QuabenorHealthScanProgress> _report;

        public AnalysisProgress(Action<QuabenorHealthScanProgress> report)
        {
            _report = report;
        }

        /// <summary>
        /// Calls the delegate at once on the caller's thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured synchronization context.
        /// </summary>
        public void Report(QuabenorHealthScanProgress value)
        {
            _report(value);
        }
    }
}
