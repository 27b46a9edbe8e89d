/*
 * Holds the state for bulk sync jobs and for diagnostics. Sync targets are grouped into
 * checkpoints, and a job pairs its current checkpoint with the libraries it runs against, plus an
 * optional cancellation source and running task. The diagnostic context keeps lookup tables built
 * over a health repository snapshot.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using FusePlayer.Models;

namespace FusePlayer.Services;

sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Saved, Outcome and Error default to false and empty strings, so a new target carries no
    /// result.
    /// </summary>
    private sealed record SyncTarget(int PersonId, string MediaId, string Name, string Language, bool Saved = false, string Outcome = "", string Error = "")
    {
        /// <summary>
        /// A positive PersonId wins, so PersonId 7 gives "person:7". Zero or a negative id falls
        /// back to "media:" plus MediaId.
        /// </summary>
        public string Key => PersonId > 0 ? "person:" + PersonId : "media:" + MediaId;
    }
    private sealed record BulkSyncCheckpoint(int Version, string TaskId, SyncTarget[] Targets, DateTime CreatedUtc, bool WholeView = false);
    private sealed record SyncBatchCheckpoint(int Start, SyncTarget[] Targets);
    private sealed class BulkSyncJob
    {
        public BulkSyncJob(BulkSyncCheckpoint checkpoint, IReadOnlyList<MediaLibraryData> libraries)
        { Checkpoint=checkpoint; Libraries=libraries; }
        /// <summary>
        /// Id is read through Checkpoint, so assigning a new checkpoint also changes the job's Id.
        /// </summary>
        public string Id => Checkpoint.TaskId;
        public BulkSyncCheckpoint Checkpoint;
        public readonly IReadOnlyList<MediaLibraryData> Libraries;
        /// <summary>
        /// The constructor sets neither this nor Execution, so both start as null.
        /// </summary>
        public CancellationTokenSource? Cancellation;
        public Task? Execution;
    }
    private sealed partial class DiagnosticContext
    {
        private readonly HealthRepositorySnapshot _source;
        private readonly Dictionary<string, HealthMediaMetadata> _metadata;
        private readonly Dictionary<string, string[]> _libraries;
        private readonly Dictionary<string, string> _identities;
        private readonly Dictionary<string, string[]> _mediaIds;
        private readonly Dictionary<string, string> _aliases;
        private readonly Dictionary<int, string> _series;
        /// <summary>
        /// These four tables are internal rather than private, so code elsewhere in the assembly
        /// can read them directly.
        /// </summary>
        internal readonly Dictionary<int, HealthCast[]> Cast;
        internal readonly Dictionary<int, string> Names;
        internal readonly Dictionary<int, HealthPerson[]> People;
        internal readonly Dictionary<string, string> LibraryLanguages;
        private readonly (string Id, string Path, bool IsShared)[] _roots;
        /// <summary>
        /// This is the only table given an initializer here.
        /// </summary>
        private readonly Dictionary<int, HealthPersonSource[]> _sourceEvidenceRows =
            new();
    }
}
