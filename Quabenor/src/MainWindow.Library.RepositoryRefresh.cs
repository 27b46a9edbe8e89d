/*
 * Drains queued media-repository changes, either a full refresh flag or a set of changed file
 * paths, and re-reads their stored metadata through the scheduled SQL background worker. Each loop
 * pass snapshots the pending state and clears it before awaiting, so changes that arrive during a
 * read are handled by the next pass. Results are diffed against the current card metadata, and
 * only changed cards are re-rendered. The open detail panel, person panel, home sections, global
 * search and playlist views are then refreshed. `_isClosing` stops the loop, and
 * `_repositoryRefreshRunning` stays true until the method exits, even on failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow
{
    private async Task RefreshLibraryMediaRepositoryAsync()
    {
        _repositoryRefreshRunning = true;
        try
        {
            // 循环重读 pending 队列，保证刷新期间到达的新变更也会被这一轮处理。
            while (!_isClosing && (_pendingRepositoryFullRefresh || _pendingRepositoryPaths.Count > 0))
            {
                // Snapshot the shared fields before the await. The library is compared again
                // afterwards to detect a switch made during the read.
                var fullRefresh = _pendingRepositoryFullRefresh;
                var library = _selectedMediaLibrary;
                var detailPath = _libraryDetailMediaPath;
                // For example, if the detail panel shows X and X is among the pending paths, the
                // detail is re-read; a full refresh always re-reads it.
                var refreshDetail = fullRefresh
                    || (!string.IsNullOrWhiteSpace(detailPath)
                        && _pendingRepositoryPaths.Contains(detailPath));
                // A full refresh re-reads every file in `_libraryAllFiles` rather than only the
                // queued paths.
                var paths = fullRefresh
                    ? _libraryAllFiles.ToArray()
                    : _pendingRepositoryPaths.ToArray();
                // Cleared before the await, so anything queued while the read runs survives for
                // the next pass.
                _pendingRepositoryFullRefresh = false;
                _pendingRepositoryPaths.Clear();
                // The match ignores case, so a queued "a.mkv" with detail path "A.MKV" is not
                // added twice.
                if (refreshDetail && !string.IsNullOrWhiteSpace(detailPath) &&
                    !paths.Contains(detailPath, StringComparer.OrdinalIgnoreCase))
                {
                    paths = [.. paths, detailPath];
                }

                IReadOnlyDictionary<string, TmdbMediaMetadata> textMetadata;
                IReadOnlyDictionary<string, TmdbMediaMetadata> detailedMetadata;
                // Copied into a local so the lambda captures this pass's value.
                string? requestedDetail = detailPath;
                try
                {
                    (textMetadata, detailedMetadata) = await RunScheduled(()
                        => TmdbService.ReadStoredMetadataPair(paths, requestedDetail, _repositoryRefreshCancellation.Token),
                        BackgroundResource.Sql,
                        BackgroundWorkPriority.Visible);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException)
                {
                    // This batch is not re-queued; the loop condition is re-checked against
                    // whatever is pending now.
                    continue;
                }
                // The window may have begun closing during the await.
                if (_isClosing)
                    break;

                // Card results are applied only if the selected library is still the one
                // snapshotted before the read.
                if (library == _selectedMediaLibrary)
                {
                    // 逐个比对，只替换真正发生变化的卡片。
                    var nextLibraryMetadata = new Dictionary<string, TmdbMediaMetadata>(
                        _libraryMetadataByFile,
                        StringComparer.OrdinalIgnoreCase);
                    var changedLibraryPaths = new List<string>();
                    foreach (var path in paths)
                    {
                        // A requested path with no stored text metadata loses its entry, which
                        // counts as a change if one existed.
                        if (textMetadata.ContainsKey(path))
                            continue;
                        if (nextLibraryMetadata.Remove(path))
                            changedLibraryPaths.Add(path);
                    }

                    foreach (var pair in textMetadata)
                    {
                        // Entries that `SameLibraryCardMetadata` judges equal keep their existing
                        // card.
                        if (nextLibraryMetadata.TryGetValue(pair.Key, out var previous) &&
                            SameLibraryCardMetadata(previous, pair.Value))
                        {
                            continue;
                        }

                        nextLibraryMetadata[pair.Key] = pair.Value;
                        changedLibraryPaths.Add(pair.Key);
                    }

                    if (changedLibraryPaths.Count > 0)
                    {
                        _libraryMetadataByFile = nextLibraryMetadata;
                        RefreshRenderedLibraryMediaItemsInPlace(changedLibraryPaths);
                        UiPerformanceTrace.Event(
                            "MEDIA_REPOSITORY_APPLIED",
                            $"cards={changedLibraryPaths.Count} scope=library");
                    }

                    // 仅全量刷新周期才触发过滤重渲。
                    if (fullRefresh && library is not null)
                        RenderFilteredLibraryItems(preserveScrollPosition: true);
                }

                // The detail panel is updated only if it is visible and still showing the path
                // that was read.
                if (!string.IsNullOrWhiteSpace(detailPath) &&
                    string.Equals(detailPath, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase) &&
                    LibraryMediaDetailsPanel is { Visibility: Visibility.Visible })
                {
                    // A missing detailed result drops the cached full metadata, and the panel is
                    // re-shown with null.
                    detailedMetadata.TryGetValue(detailPath, out var detailed);
                    if (detailed is null)
                        _libraryFullMetadataByFile.Remove(detailPath);
                    else
                        _libraryFullMetadataByFile[detailPath] = detailed;
                    ShowLibraryMediaDetails(detailPath, detailed);
                }

                if (LibraryPersonDetailsPanel is { Visibility: Visibility.Visible })
                {
                    // While a context menu is open, the person-panel refresh is deferred by
                    // setting a flag instead.
                    if (_openContextMenuCount > 0)
                        _repositoryActorRefreshPending = true;
                    else
                        RefreshLibraryPersonOwnedMediaMap();
                }

                QueueLibraryHomeSectionsRefresh(false, "media_repository");
                if (fullRefresh)
                    ScheduleGlobalSearchPresentation(true);

                if (_isLibraryPlaylistsVisible)
                {
                    // A selected custom playlist refreshes its media cards; otherwise the playlist
                    // overview cards are refreshed.
                    if (_selectedCustomPlaylist is not null)
                        RefreshCustomPlaylistMediaCards();
                    else if (_selectedCustomPlaylist is null)
                        RefreshLibraryPlaylistsCards();
                }
            }
        }
        catch (Exception ex)
        {
            // Any other exception ends the whole loop, and entries still pending stay queued.
            UiPerformanceTrace.Event("MEDIA_REPOSITORY_REFRESH_FAILED", ex.ToString());
        }
        finally
        {
            _repositoryRefreshRunning = false;
        }
    }
}
