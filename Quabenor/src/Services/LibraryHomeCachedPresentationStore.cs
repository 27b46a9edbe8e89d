/*
 * Persists one home-screen snapshot as compact JSON under the home storage root and reads it back.
 * The document records a schema version and several fingerprints beside its sections of entries.
 * Each entry carries metadata, card progress state, and file length and timestamp values. Load and
 * save take the same lock, so within one store instance a load never overlaps a write.
 */
using System.IO;
using System.Text.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed class LibraryHomeSnapshotStore
{
    public const int CurrentSchemaVersion = 3;

    private readonly string _filePath = Path.Combine(StorageRootService.HomeRoot, "home-snapshot.json");
    private readonly JsonSerializerOptions _options = new() { WriteIndented = false };
    private readonly object _gate = new();

    /// <summary>
    /// False when there is no snapshot or it cannot be read as JSON. Any schema version is
    /// returned: the home decides whether to migrate or reject it.
    /// </summary>
    public bool TryLoad(out LibraryHomeSnapshotDocument? snapshot)
    {
        snapshot = null;
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_filePath)) return false;
                snapshot = JsonSerializer.Deserialize<LibraryHomeSnapshotDocument>(File.ReadAllText(_filePath), _options);
                // A file holding the JSON literal null deserializes to null and is reported as no
                // snapshot.
                return snapshot != null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                // Only the exception type is traced; the error is swallowed and the caller sees
                // false.
                UiPerformanceTrace.Event("HOME_SNAPSHOT_LOAD_FAILED", "error=" + error.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>
    /// Written beside the file first and then moved over it, so a reader never sees half a
    /// snapshot.
    /// </summary>
    public void Save(LibraryHomeSnapshotDocument snapshot)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // A fresh GUID per save gives each write its own temporary file.
            var temporary = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, _options));
                File.Move(temporary, _filePath, overwrite: true);
            }
            finally
            {
                // The temporary file still exists only if writing or moving failed, so this
                // removes the leftover; any exception still reaches the caller.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}

public sealed class LibraryHomeSnapshotDocument
{
    /// <summary>
    /// A newly built document carries the current version, and JSON that omits the property also
    /// loads as the current version, because the deserializer keeps this default.
    /// </summary>
    public int SchemaVersion { get; set; } = LibraryHomeSnapshotStore.CurrentSchemaVersion;
    public string LibraryConfigurationFingerprint { get; set; } = string.Empty;
    public string ProgressFingerprint { get; set; } = string.Empty;
    public string MetadataRevision { get; set; } = string.Empty;
    public string DisplayFingerprint { get; set; } = string.Empty;
    public DateTime SavedUtc { get; set; }
    public List<LibraryHomeSnapshotSection> Sections { get; set; } = [];
}

public sealed class LibraryHomeSnapshotSection
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public List<LibraryHomeSnapshotEntry> Entries { get; set; } = [];
}

public sealed class LibraryHomeSnapshotEntry
{
    public string LibraryKey { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string RenderFingerprint { get; set; } = string.Empty;
    public TmdbMediaMetadata? Metadata { get; set; }
    public LibraryHomeCardState? CardState { get; set; }
    public DateTime ActivityUtc { get; set; }
    public string? SourcePath { get; set; }
    public string SelectionKind { get; set; } = string.Empty;
    public int SeriesTmdbId { get; set; }
    public int? SeasonNumber { get; set; }
    public long MediaLength { get; set; }
    public long MediaLastWriteUtcTicks { get; set; }
    public long SourceLength { get; set; }
    public long SourceLastWriteUtcTicks { get; set; }
    public long PosterLength { get; set; }
    public long PosterLastWriteUtcTicks { get; set; }
}

public sealed class LibraryHomeCardState
{
    public string? ViewedBadgeText { get; set; }
    public double? ProgressPercent { get; set; }
    public long ElapsedMilliseconds { get; set; }
    public long DurationMilliseconds { get; set; }
    public string? EpisodeLabel { get; set; }
}
