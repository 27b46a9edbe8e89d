/*
 * Saves the recent-navigation list and its pending visit as a versioned JSON document, with a
 * backup copy kept beside it. Load reads the primary file and falls back to the backup. It sets
 * the revision counters and the read-only flag from what it finds. QueueSave stamps each snapshot
 * with the next revision and passes it to a single background writer loop. That loop writes only
 * the newest unwritten snapshot, goes through a temporary file and tries up to three times.
 * FlushAsync queues the latest snapshot again if it was never saved, then waits for the writer.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed partial class NavigationHistoryStore
{
    private const int FormatVersion = 2;
    private readonly string _path = Path.Combine(StorageRootService.Root, "navigation-history.json");
    private readonly object _gate = new();
    /// <summary>
    /// Newest snapshot waiting for the writer; a later QueueSave replaces it, so snapshots queued
    /// in between are never written.
    /// </summary>
    private NavigationHistoryStore.Document? _pending;
    /// <summary>
    /// Last queued snapshot, kept after the writer takes it so FlushAsync can queue it again when
    /// its write failed.
    /// </summary>
    private NavigationHistoryStore.Document? _latest;
    private Task _writer = Task.CompletedTask;
    private bool _running;
    /// <summary>
    /// True once the primary file is known to be readable; WriteAtomic rotates the primary into
    /// .bak only when this is set, so an unreadable primary never replaces a good backup.
    /// </summary>
    private bool _currentValid;
    /// <summary>
    /// Set for temporary stores and when stored files exist but cannot be read; QueueSave and
    /// FlushAsync then write nothing.
    /// </summary>
    private bool _readOnly;
    private readonly HashSet<string> _preservedInputs = new();
    /// <summary>
    /// _revision counts queued snapshots and _writtenRevision the last one saved; FlushAsync
    /// compares the two to find an unsaved snapshot.
    /// </summary>
    private long _revision;
    private long _writtenRevision;
    private readonly bool _temporary;

    internal NavigationHistoryStore(bool temporary = false)
    {
        _readOnly = temporary;
        _temporary = temporary;
    }

    internal string? RecoveryDescription { get; private set; }


    internal NavigationRecentSnapshot Load()
    {
        if (_temporary)
        {
            return new NavigationRecentSnapshot(Array.Empty<RecentNavigationPage>(), null);
        }
        var primary = Read(_path);
        _currentValid = primary is not null;
        var document = primary ?? Read(_path + ".bak");
        if (document is null)
        {
            // Files exist but neither could be read, so the store turns read-only and saving
            // cannot replace data that might still be recovered.
            if (File.Exists(_path) || File.Exists(_path + ".bak")) _readOnly = true;
            return new NavigationRecentSnapshot(Array.Empty<RecentNavigationPage>(), null);
        }
        // New saves continue numbering from the stored revision.
        _revision = document.Revision;
        _writtenRevision = document.Revision;
        if (primary is null) UiPerformanceTrace.Event("NAV_RECENT_RECOVERED", "source=backup");
        return new NavigationRecentSnapshot(document.Entries, document.PendingVisit);
    }

    /// <summary>
    /// Records the error text and, once per path, copies the file to a timestamped sibling; if that
    /// copy fails the store turns read-only.
    /// </summary>
    private void PreserveInvalidInput(string path, Exception error)
    {
        RecoveryDescription = error.ToString();
        if (!_preservedInputs.Add(path)) return;
        try { if (File.Exists(path)) File.Copy(path, path + ".before-startup-recovery-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak", false); }
        catch (Exception backupError) when (backupError is IOException or UnauthorizedAccessException)
        {
            _readOnly = true;
            UiPerformanceTrace.Event("NAV_RECENT_BACKUP_FAILED", backupError.ToString());
        }
    }

    internal void QueueSave(NavigationRecentSnapshot snapshot)
    {
        lock (_gate)
        {
            if (_readOnly) return;
            // Example: after loading revision 7, the next call stores revision 8 in both _latest
            // and _pending.
            _latest = _pending = new NavigationHistoryStore.Document(2, ++_revision, snapshot.Entries, snapshot.PendingVisit);
            StartWriter();
        }
    }

    private void StartWriter()
    {
        // Only one writer loop runs; one that is already running picks up the new _pending on its
        // next pass.
        if (_running) return;
        _running = true;
        _writer = Task.Run(async () =>
        {
            while (true)
            {
                NavigationHistoryStore.Document document;
                lock (_gate)
                {
                    // _running is cleared under the same lock as this check, so a QueueSave
                    // arriving afterwards sees false and starts a new loop.
                    if (_pending is null) { _running = false; break; }
                    document = _pending;
                    _pending = null;
                }
                // Up to three attempts, waiting 100 ms and then 200 ms between them; after the
                // third failure the document is dropped and _writtenRevision stays behind, which
                // FlushAsync detects.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        WriteAtomic(document);
                        lock (_gate) _writtenRevision = document.Revision;
                        UiPerformanceTrace.Event("NAV_RECENT_SAVED", $"revision={document.Revision} pages={document.Entries.Length}");
                        break;
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        UiPerformanceTrace.Event("NAV_RECENT_SAVE_FAILED", $"revision={document.Revision} attempt={attempt + 1} error={error}");
                        if (attempt < 2) await Task.Delay(100 * (attempt + 1)).ConfigureAwait(false);
                    }
                }
            }
        });
    }

    private void WriteAtomic(NavigationHistoryStore.Document document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A fresh name for every write keeps CreateNew from hitting a temporary file left by an
        // earlier failed write.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, document);
                stream.Flush(flushToDisk: true);
            }
            // File.Replace moves the old primary to .bak in the same step; without a readable
            // primary the temporary file is simply moved into place.
            if (_currentValid && File.Exists(_path)) File.Replace(temporary, _path, _path + ".bak", true);
            else File.Move(temporary, _path, true);
            _currentValid = true;
        }
        finally
        {
            // After a successful write the temporary file has already been moved, so this only
            // removes what a failed write left behind.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { UiPerformanceTrace.Event("NAV_RECENT_TEMP_CLEANUP_FAILED", error.Message); }
        }
    }

    internal async Task FlushAsync()
    {
        Task writer;
        lock (_gate)
        {
            // Restarts the writer only when it is idle and the latest revision is unsaved, for
            // example revision 9 queued while _writtenRevision is still 8 after three failed
            // attempts.
            if (!_readOnly && !_running && _writtenRevision < _revision && _latest is not null)
            {
                _pending = _latest;
                StartWriter();
            }
            // The task is captured under the lock, so the await covers the loop just started or
            // the one already running.
            writer = _writer;
        }
        await writer.ConfigureAwait(false);
    }

    private sealed record Document(
        int Version,
        long Revision,
        RecentNavigationPage[] Entries,
        RecentNavigationVisit? PendingVisit);
}

internal sealed record NavigationSelection(
    string MediaId,
    string Path,
    string? LibraryKey,
    int Kind,
    int SeriesId,
    int? Season);
