/*
 * Keeps a per-library list of source files in step with disk, driven by a session file that lists
 * the libraries. Start wires a file watcher and a polling timer to a debounced configuration
 * refresh. That refresh rereads the session, falling back to a .bak copy, rebuilds LibraryState
 * entries whose settings changed and drops those no longer listed. Each new state loads its saved
 * index and, when auto-analysis is on, watches its sources; any source event restarts a delayed
 * rescan. A rescan saves only when the file set differs, then logs a change row and invokes the
 * callback.
 */
using System.Collections.Concurrent;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace QuabenorLibrary;

/// <summary>
/// Keeps library source indexes fresh in the background. It observes
/// session.json and each library's own source roots, saves their indexes
/// and records a library-index change in the catalog database.
/// </summary>
internal sealed class LibraryCatalogMonitor : IDisposable
{
    /// <summary>
    /// Invoked after a rescan has saved a changed index; may be null.
    /// </summary>
    private readonly Action? _catalogChanged;
    private readonly string _sessionPath = Path.Combine(FusePlayer.Services.StorageRootService.Root, "session.json");
    private readonly FusePlayer.Services.LibraryIndexStore _indexStore = new();
    /// <summary>
    /// Serializes configuration refreshes so two session reads never reconcile _states at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _configurationGate = new(1, 1);
    /// <summary>
    /// Shared by all libraries, so at most one rescan-and-save runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _indexGate = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose; every scheduled task and every per-library refresh token is tied to
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The instance stored under a key is the only one IsCurrent accepts, so work begun for a
    /// replaced state drops its results.
    /// </summary>
    private readonly ConcurrentDictionary<string, LibraryState> _states = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _sessionWatcher;
    private Timer? _sessionPollTimer;
    /// <summary>
    /// UTC write ticks of session.json as seen by the last successful refresh, or 0 if the file was
    /// missing; read by the poll through Interlocked.
    /// </summary>
    private long _knownSessionWriteTicks;
    /// <summary>
    /// Holds 1 while a configuration refresh is scheduled or running and 0 otherwise, which
    /// coalesces bursts of triggers.
    /// </summary>
    private int _configurationQueued;

    public LibraryCatalogMonitor(Action? catalogChanged = null) =>
        _catalogChanged = catalogChanged;

    public void Start()
    {
        // The watcher and the later reads need the storage folder to exist.
        string storageRoot = Path.GetDirectoryName(_sessionPath)!;
        Directory.CreateDirectory(storageRoot);

        _sessionWatcher = new FileSystemWatcher(storageRoot, Path.GetFileName(_sessionPath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            InternalBufferSize = 16 * 1024,
            EnableRaisingEvents = true
        };
        _sessionWatcher.Changed += SessionChanged;
        _sessionWatcher.Created += SessionChanged;
        _sessionWatcher.Renamed += SessionChanged;
        // An Error event may mean notifications were lost, so it also triggers a full reread.
        _sessionWatcher.Error += SessionChanged;
        // First poll after 5 s, then every 15 s, as a backstop that compares write times.
        _sessionPollTimer = new Timer(_ => PollSession(), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
        // The first refresh skips the 350 ms debounce.
        QueueConfigurationRefresh(immediate: true);
    }

    private void SessionChanged(object sender, FileSystemEventArgs e) =>
        QueueConfigurationRefresh();

    private void SessionChanged(object sender, ErrorEventArgs e) =>
        QueueConfigurationRefresh();

    private void PollSession()
    {
        try
        {
            // A missing file maps to 0 ticks, so deleting a file that had a known write time also
            // triggers a refresh.
            long writeTicks = File.Exists(_sessionPath)
                ? File.GetLastWriteTimeUtc(_sessionPath).Ticks : 0;
            // A refresh that finds no readable session returns before updating the known ticks, so
            // the poll keeps queuing one every 15 s until a readable session appears.
            if (writeTicks != Interlocked.Read(ref _knownSessionWriteTicks))
                QueueConfigurationRefresh();
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException)
        {
        }
    }

    private void QueueConfigurationRefresh(bool immediate = false)
    {
        // Exchange sets the flag and returns its old value; when that value is 1, a refresh is
        // already pending or running and this trigger is dropped. Triggers that arrive during a
        // run are caught later by the poll's write-time check.
        if (_lifetime.IsCancellationRequested ||
            Interlocked.Exchange(ref _configurationQueued, 1) != 0)
            return;
        _ = FusePlayer.Services.BackgroundTaskScheduler.Shared.ScheduleAsync(
            "catalog.configuration", FusePlayer.Services.BackgroundWorkPriority.Maintenance,
            FusePlayer.Services.BackgroundResource.Disk, async token =>
        {
            try
            {
                // The 350 ms wait lets a burst of writes to session.json settle into one read.
                if (!immediate)
                    await Task.Delay(350, token);
                await RefreshConfigurationAsync(token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleared in finally so that cancellation or failure cannot block later refreshes.
                Interlocked.Exchange(ref _configurationQueued, 0);
            }
        }, cancellationToken: _lifetime.Token);
    }

    private async Task RefreshConfigurationAsync(
        CancellationToken cancellationToken)
    {
        await _configurationGate.WaitAsync(cancellationToken);
        try
        {
            // Both files missing, locked or malformed leaves every existing state untouched.
            HostSession? session = TryReadSession(_sessionPath) ??
                TryReadSession(_sessionPath + ".bak");
            if (session is null)
                return;
            // The ticks always come from the main file, even when the session was read from the
            // .bak copy.
            Interlocked.Exchange(ref _knownSessionWriteTicks,
                File.Exists(_sessionPath) ? File.GetLastWriteTimeUtc(_sessionPath).Ticks : 0);

            var nextKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MediaLibraryData library in session.Libraries ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A library with no folders and no files gets no key in nextKeys, so any state it
                // had is removed below.
                if ((library.Folders?.Count ?? 0) == 0 &&
                    (library.Files?.Count ?? 0) == 0)
                    continue;
                string key = FusePlayer.Services.LibraryIndexStore.GetLibraryKey(library);
                nextKeys.Add(key);
                // A state is rebuilt when it is absent or when its name, type, auto-analysis flag
                // or ordered source list differ. Reordering the sources therefore counts as a
                // change.
                if (!_states.TryGetValue(key, out LibraryState? existing) ||
                    !existing.Matches(library, session.AutoAnalyzeLibraries))
                {
                    // Disposing the old state cancels its pending rescan and stops its watchers,
                    // and IsCurrent rejects any of its work still in flight.
                    if (existing is not null && _states.TryRemove(key, out LibraryState? old))
                        old.Dispose();
                    // The state keeps its own copy with fresh lists rather than the deserialized
                    // object.
                    var state = new LibraryState(key, Clone(library),
                        session.AutoAnalyzeLibraries);
                    // If the key was filled in the meantime, the new state is discarded and the
                    // existing one kept.
                    if (!_states.TryAdd(key, state))
                    {
                        state.Dispose();
                        continue;
                    }
                    if (state.AutoAnalyzeLibraries)
                        AttachSourceWatchers(state);
                    // Not awaited, so a slow index load does not hold the configuration gate.
                    _ = WarmOrValidateIndexAsync(state, cancellationToken);
                }
            }

            // Removes keys that the session no longer lists.
            foreach (string deadKey in _states.Keys.Where(key => !nextKeys.Contains(key)))
            {
                if (_states.TryRemove(deadKey, out LibraryState? dead))
                    dead.Dispose();
            }
        }
        finally
        {
            _configurationGate.Release();
        }
    }

    private async Task WarmOrValidateIndexAsync(
        LibraryState state, CancellationToken cancellationToken)
    {
        // Tags the scheduled work below with this library.
        using var elementScope = FusePlayer.Services.BackgroundTaskScheduler.EnterElementScope(
            FusePlayer.Services.BackgroundTaskElementResolver.Library(
                FusePlayer.Services.LibraryIndexStore.GetLibraryKey(state.Library), state.Library.Name));
        (bool exists, string[] files) = await FusePlayer.Services.BackgroundTaskScheduler.Shared.Schedule(
            "catalog.index-fast", FusePlayer.Services.BackgroundWorkPriority.Offscreen,
            FusePlayer.Services.BackgroundResource.Disk, _ =>
            _indexStore.TryLoadFast(state.Library, out string[] cached) ? (true, cached) : (false, Array.Empty<string>()),
            cancellationToken: cancellationToken);
        // The state may have been replaced while the fast load ran.
        if (!IsCurrent(state))
            return;
        // With auto-analysis off, the loaded files stay as they are and no rescan or watcher is
        // ever started.
        state.HasPersistentIndex = exists;
        state.Files = exists ? files : [];
        if (!exists)
        {
            // No saved index: scan at once instead of after the usual 900 ms.
            if (state.AutoAnalyzeLibraries)
                QueueIndexRefresh(state, TimeSpan.Zero);
            return;
        }
        if (!state.AutoAnalyzeLibraries)
            return;

        // Wait for the interactive window to pass, then verify the full
        // persistent index in the background and rebuild it if it cannot
        // be loaded.
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        // IsCurrent is checked only when the full load fails, before a rebuild is queued.
        if (!await FusePlayer.Services.BackgroundTaskScheduler.Shared.Schedule(
                "catalog.index-validate",
                FusePlayer.Services.BackgroundWorkPriority.Maintenance,
                FusePlayer.Services.BackgroundResource.Disk,
                _ => _indexStore.TryLoad(state.Library, out string[] _),
                cancellationToken: cancellationToken) && IsCurrent(state))
        {
            QueueIndexRefresh(state, TimeSpan.Zero);
        }
    }

    private void AttachSourceWatchers(LibraryState state)
    {
        // Sources that resolve to the same full path, filter and recursion setting get only one
        // watcher.
        var specifications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Watch(string directory, string filter, bool includeSubdirectories)
        {
            if (!Directory.Exists(directory))
                return;
            string specification =
                $"{Path.GetFullPath(directory)}|{filter}|{includeSubdirectories}";
            if (!specifications.Add(specification))
                return;
            try
            {
                // Creation can throw for paths the platform rejects; such a source is skipped
                // without a watcher.
                var watcher = new FileSystemWatcher(directory, filter)
                {
                    IncludeSubdirectories = includeSubdirectories,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                        NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                // Each event goes through QueueIndexRefresh with its 900 ms default, which
                // restarts the wait, so a burst of changes yields one scan.
                watcher.Created += (_, _) => QueueIndexRefresh(state);
                watcher.Deleted += (_, _) => QueueIndexRefresh(state);
                watcher.Renamed += (_, _) => QueueIndexRefresh(state);
                watcher.Changed += (_, _) => QueueIndexRefresh(state);
                watcher.Error += (_, _) => QueueIndexRefresh(state);
                // Raising starts only after all handlers are attached.
                watcher.EnableRaisingEvents = true;
                // The state owns its watchers and disposes them in its Dispose.
                state.Watchers.Add(watcher);
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or ArgumentException)
            {
            }
        }

        foreach (string source in Sources(state.Library))
        {
            try
            {
                string full = Path.GetFullPath(source);
                if (Directory.Exists(full))
                {
                    Watch(full, "*", true);
                    // Watch the parent for the folder itself being replaced
                    // or renamed, without recursively watching unrelated
                    // folders.
                    string? parent = Path.GetDirectoryName(full);
                    // For a path ending in a separator this name is empty, and the parent watch is
                    // skipped.
                    string relativeName = Path.GetFileName(full);
                    if (!string.IsNullOrWhiteSpace(relativeName) &&
                        !string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                    {
                        Watch(parent, relativeName, false);
                    }
                }
                else
                {
                    // A path that is not an existing folder is treated as a file: its parent is
                    // watched non-recursively with the exact name as filter, so its creation,
                    // change or removal is seen.
                    string? parent = Path.GetDirectoryName(full);
                    string? name = Path.GetFileName(full);
                    if (!string.IsNullOrWhiteSpace(name) &&
                        !string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                        Watch(parent, name, false);
                }
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }
    }

    private void QueueIndexRefresh(LibraryState state, TimeSpan? delay = null)
    {
        // Events from watchers of a replaced state end here.
        if (!IsCurrent(state) || _lifetime.IsCancellationRequested)
            return;
        lock (state.Gate)
        {
            // Cancelling the previous token also stops a rescan that is waiting for, or already
            // running under, it.
            state.RefreshCancellation?.Cancel();
            state.RefreshCancellation?.Dispose();
            // Linked to _lifetime so that Dispose cancels the refresh as well.
            state.RefreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            CancellationToken token = state.RefreshCancellation.Token;
            _ = RefreshIndexAfterDelayAsync(state, delay, token);
        }
    }

    private async Task RefreshIndexAfterDelayAsync(
        LibraryState state, TimeSpan? delay, CancellationToken token)
    {
        try
        {
            // A null delay means the 900 ms debounce; TimeSpan.Zero starts at once.
            await Task.Delay(delay ?? TimeSpan.FromMilliseconds(900), token);
            await RefreshIndexAsync(state, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshIndexAsync(
        LibraryState state, CancellationToken cancellationToken)
    {
        using var elementScope = FusePlayer.Services.BackgroundTaskScheduler.EnterElementScope(
            FusePlayer.Services.BackgroundTaskElementResolver.Library(
                FusePlayer.Services.LibraryIndexStore.GetLibraryKey(state.Library), state.Library.Name));
        // The wait honours cancellation, so a superseded rescan leaves without scanning.
        await _indexGate.WaitAsync(cancellationToken);
        try
        {
            if (!IsCurrent(state))
                return;
            string[] files = await FusePlayer.Services.BackgroundTaskScheduler.Shared.Schedule(
                "catalog.index-scan", FusePlayer.Services.BackgroundWorkPriority.Maintenance,
                FusePlayer.Services.BackgroundResource.Disk, token => IndexSources(state.Library, token),
                cancellationToken: cancellationToken);
            if (!IsCurrent(state))
                return;

            // Compared as sets, ignoring case. Example: disk has a.mkv and b.mkv while state.Files
            // holds only a.mkv, so changed is true and the index is saved.
            bool changed = !state.HasPersistentIndex ||
                !files.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(state.Files);
            if (!changed)
                return;
            await FusePlayer.Services.BackgroundTaskScheduler.Shared.Schedule(
                "catalog.index-save", FusePlayer.Services.BackgroundWorkPriority.Maintenance,
                FusePlayer.Services.BackgroundResource.Sql,
                _ => _indexStore.Save(state.Library, files),
                cancellationToken: cancellationToken);
            // Memory is updated only after the save finishes; if the save is cancelled, the next
            // scan compares against the old list and saves again.
            state.Files = files;
            state.HasPersistentIndex = true;
            AppendLibraryChange(state.Key, files.Length);
            _catalogChanged?.Invoke();
        }
        finally
        {
            _indexGate.Release();
        }
    }

    private static string[] IndexSources(
        MediaLibraryData library, CancellationToken cancellationToken)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in library.Folders ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // If enumeration fails partway, files already added from this folder stay and the
                // remaining folders are still scanned.
                foreach (string file in Directory.EnumerateFiles(
                    folder, "*", System.IO.SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    paths.Add(Path.GetFullPath(file));
                }
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        foreach (string file in library.Files ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Listed files that no longer exist are left out of the index.
            if (File.Exists(file))
                paths.Add(Path.GetFullPath(file));
        }
        // Full paths, deduplicated and sorted, ignoring case.
        return paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void AppendLibraryChange(string libraryKey, int fileCount)
    {
        try
        {
            using SqliteConnection connection = FusePlayer.Services.QuabenorCatalogDatabase.OpenConnection();
            using SqliteTransaction transaction = connection.BeginTransaction();
            // The revision stamp and the change row are written in one transaction. Database or IO
            // failures are swallowed, so the saved index stands even if this log entry is lost.
            FusePlayer.Services.QuabenorCatalogDatabase.WriteState(connection, transaction,
                "library_revision:" + libraryKey,
                DateTime.UtcNow.Ticks.ToString());
            using SqliteCommand change = connection.CreateCommand();
            change.Transaction = transaction;
            change.CommandText = """
                INSERT INTO catalog_changes(scope_key, entity_key, change_kind,
                    changed_ticks)
                VALUES($scope, $entity, 'library-index', $ticks);
                """;
            change.Parameters.AddWithValue("$scope", libraryKey);
            // entity_key holds the file count as text.
            change.Parameters.AddWithValue("$entity", fileCount.ToString());
            change.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
            change.ExecuteNonQuery();
            transaction.Commit();
        }
        catch (Exception exception) when (exception is SqliteException or
            IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Matches by reference, so a newer state under the same key makes older ones stale.
    /// </summary>
    private bool IsCurrent(LibraryState state) =>
        _states.TryGetValue(state.Key, out LibraryState? current) &&
        ReferenceEquals(current, state);

    /// <summary>
    /// Folders come before files, blanks are dropped and case-insensitive duplicates keep their
    /// first position; Matches relies on this order.
    /// </summary>
    private static IEnumerable<string> Sources(MediaLibraryData library) =>
        (library.Folders ?? []).Concat(library.Files ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static HostSession? TryReadSession(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // These share flags allow reading while a writer still has the file open or is
            // replacing it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Property names match ignoring case; a JSON null literal also yields null.
            return JsonSerializer.Deserialize<HostSession>(stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is IOException or JsonException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null lists become empty lists, and each list is a new instance.
    /// </summary>
    private static MediaLibraryData Clone(MediaLibraryData source) => new()
    {
        Name = source.Name, Type = source.Type, Cover = source.Cover,
        Language = source.Language, Visibility = source.Visibility,
        CertificationCountry = source.CertificationCountry,
        UseOriginalTitles = source.UseOriginalTitles,
        ArtworkLanguagePreference = source.ArtworkLanguagePreference,
        HideSingleSeason = source.HideSingleSeason,
        AutoSynchronize = source.AutoSynchronize,
        IsSynchronized = source.IsSynchronized,
        SynchronizedElementCount = source.SynchronizedElementCount,
        SynchronizedFiles = (source.SynchronizedFiles ?? []).ToList(),
        Folders = (source.Folders ?? []).ToList(),
        Files = (source.Files ?? []).ToList()
    };

    public void Dispose()
    {
        // Cancelling first makes QueueConfigurationRefresh and QueueIndexRefresh return early and
        // stops pending delays and scheduled work.
        _lifetime.Cancel();
        _sessionPollTimer?.Dispose();
        _sessionWatcher?.Dispose();
        foreach (LibraryState state in _states.Values)
            state.Dispose();
        _states.Clear();
        _configurationGate.Dispose();
        _indexGate.Dispose();
        _lifetime.Dispose();
    }

    private sealed class HostSession
    {
        public List<MediaLibraryData> Libraries { get; set; } = [];
        /// <summary>
        /// A session without this property enables auto-analysis.
        /// </summary>
        public bool AutoAnalyzeLibraries { get; set; } = true;
    }

    /// <summary>
    /// State for one configured library; a configuration change replaces it instead of changing
    /// Key, Library or AutoAnalyzeLibraries.
    /// </summary>
    private sealed class LibraryState : IDisposable
    {
        public LibraryState(string key, MediaLibraryData library,
            bool autoAnalyzeLibraries)
        {
            Key = key;
            Library = library;
            AutoAnalyzeLibraries = autoAnalyzeLibraries;
            Files = [];
        }

        public string Key { get; }
        public MediaLibraryData Library { get; }
        public bool AutoAnalyzeLibraries { get; }
        /// <summary>
        /// Guards RefreshCancellation between QueueIndexRefresh and Dispose.
        /// </summary>
        public object Gate { get; } = new();
        public List<FileSystemWatcher> Watchers { get; } = [];
        public CancellationTokenSource? RefreshCancellation { get; set; }
        public string[] Files { get; set; }
        /// <summary>
        /// True once an index is known to exist on disk; while false, the next rescan saves
        /// whatever it finds.
        /// </summary>
        public bool HasPersistentIndex { get; set; }

        /// <summary>
        /// Compares name and type ordinally and the sources case-insensitively, position by
        /// position.
        /// </summary>
        public bool Matches(MediaLibraryData other, bool autoAnalyzeLibraries) =>
            AutoAnalyzeLibraries == autoAnalyzeLibraries &&
            string.Equals(Library.Name, other.Name, StringComparison.Ordinal) &&
            string.Equals(Library.Type, other.Type, StringComparison.Ordinal) &&
            Sources(Library).SequenceEqual(Sources(other), StringComparer.OrdinalIgnoreCase);

        public void Dispose()
        {
            lock (Gate)
            {
                // Done under Gate so it cannot interleave with QueueIndexRefresh swapping in a new
                // token.
                RefreshCancellation?.Cancel();
                RefreshCancellation?.Dispose();
                RefreshCancellation = null;
            }
            foreach (FileSystemWatcher watcher in Watchers)
                watcher.Dispose();
            Watchers.Clear();
        }
    }
}
