/*
 * Three async window tasks: a delayed reminder that opens the TMDB settings dialog when no token
 * is stored, a startup gate that waits for the first content frame and drains render work before
 * flushing the desktop compositor, and a builder that assembles and validates a rename catalogue
 * plan. The builder runs up to three jobs on the background scheduler, each awaited before the
 * next: a data snapshot, an optional archive lookup, and preflight validation. Path moves for the
 * plan come from comparing stored paths with their canonical form.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Clipboard = System.Windows.Clipboard;
using FlowDirection = System.Windows.FlowDirection;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private async Task StartTmdbReminderAsync()
    {
        var credentials = new TmdbCredentialStore();
        // Returns at once in safe mode, when the reminder is suppressed, or when a token already
        // exists.
        if (_safeMode.IsSafeMode || TmdbReminderPreference.IsSuppressed || credentials.HasToken)
            return;

        using var cancellation = new CancellationTokenSource();
        // Closing the window cancels the delays below; ObjectDisposedException is swallowed in
        // case the source is already disposed when Closed fires.
        EventHandler closeReminder = (_, _) => { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } };
        Closed += closeReminder;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token);
            // Polls once a second until the window is active, not minimised, idle (no media,
            // fullscreen, menu, modal dialog or secondary window), or closing.
            while (!_isClosing && (!IsActive || WindowState == WindowState.Minimized || _currentMedia != null || _isFullscreen || HasOpenMenuOrVersionPicker || _modalDialogDepth > 0 || SecondaryWindowService.HasOpenWindows))
                await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token);
            // Re-checks suppression and the token, since either may have changed during the wait.
            if (_isClosing || cancellation.IsCancellationRequested || TmdbReminderPreference.IsSuppressed || credentials.HasToken) return;
            var dialog = new TmdbSettingsDialog(reminder: true);
            ShowModalDialog(() => dialog.ShowDialog());
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally
        {
            // Detaches the handler on every exit path, including cancellation.
            Closed -= closeReminder;
        }
    }

    private async Task RunStartupConvergenceGateAsync(CancellationToken cancellation)
    {
        // Nothing below runs until the first content frame has been signalled.
        await _firstContentFrame.Task.WaitAsync(cancellation);

        await Dispatcher.InvokeAsync(() =>
        {
            UpdateMaximizedWorkAreaInsets();
            ChromeClientArea.UpdateLayout();
        }, DispatcherPriority.Render, cancellation);
        // Invalidates the startup root so it is redrawn with the updated layout.
        await Dispatcher.InvokeAsync(StartupRoot.InvalidateVisual,
            DispatcherPriority.Render, cancellation);
        // An empty ContextIdle item runs only after higher-priority dispatcher work, including the
        // Render items queued above, has been processed.
        await Dispatcher.InvokeAsync(static () => { },
            DispatcherPriority.ContextIdle, cancellation);
        // The flush runs on the thread pool so the UI thread is not blocked. Its HRESULT is logged
        // as unsigned hex, so -1 becomes 0xFFFFFFFF.
        int hr = await Task.Run(DwmFlush, cancellation).WaitAsync(cancellation);
        ApplicationStartup.Diagnostic(
            "STARTUP_MAIN_FRAME_COMMITTED",
            $"content_rendered=true render_queue_drained=true dwm_hresult=0x{unchecked((uint)hr):X8}");
    }

    private async Task<RenameCataloguePlan?> BuildRenameCataloguePlanAsync(
        IReadOnlyList<PhysicalRenameOperation> operations,
        IReadOnlyList<MediaRenameRow>? approvedRows,
        string? restoreOperationId)
    {
        // Owners and cached baselines are copied before the first await, so the background jobs
        // see one fixed set.
        var owners = _mediaLibraries.ToArray();
        var cachedBaselines = _libraryRecentBaselineCache
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        var snapshot = await _backgroundTaskScheduler.Schedule(
            "rename.catalog.snapshot",
            BackgroundWorkPriority.Interaction,
            BackgroundResource.Sql,
            _ => (Metadata: TmdbMetadataService.LoadAll(),
                  Series: OrganizerService.GetSriImportedSeriesGroups(owners),
                  Recent: RecentMediaJournalService.LoadBaselines(owners, cachedBaselines))).ConfigureAwait(false);
        // Scopes are metadata entries whose stored path differs (ignoring case) from its canonical
        // form. They keep provider identity, media type and library root with trailing backslashes
        // trimmed, and their new path is left empty.
        var scopes = snapshot.Metadata.Values
            .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
            .Select(item => (Metadata: item, OldPath: MediaLocationStore.Canonicalise(item.FilePath).FullPath))
            .Where(pair => !string.Equals(pair.Metadata.FilePath, pair.OldPath, StringComparison.OrdinalIgnoreCase))
            .Select(pair => new TmdbMetadataPathMove(
                TmdbMediaMetadata.NormaliseProviderKind(pair.Metadata.ProviderKind),
                pair.Metadata.ProviderId, pair.Metadata.FilePath, "",
                pair.Metadata.MediaType, pair.Metadata.LibraryRootPath.TrimEnd('\\')))
            .ToArray();
        // Null when no rows were approved. Otherwise it maps each included, applicable file row
        // that is not associated to its media id.
        var expected = approvedRows?
            .Where(row => row.Included && row.CanApply && !row.Source.IsDirectory && !row.Source.IsAssociated)
            .ToDictionary(row => row.CurrentPath, row => row.Source.MediaId, StringComparer.OrdinalIgnoreCase);
        // Collects every path the catalogue could hold, deduplicated ignoring case; from the
        // operations only file moves with an enhanced video extension are added.
        var allPaths = snapshot.Recent.Values.SelectMany(entries => entries.Select(entry => entry.FilePath))
            .Concat(snapshot.Series.Values.SelectMany(paths => paths))
            .Concat(snapshot.Metadata.Keys)
            .Concat(expected?.Keys.AsEnumerable() ?? Array.Empty<string>())
            .Concat(operations.Where(move => !move.IsDirectory
                && EnhancedVideoExtensions.Contains(Path.GetExtension(move.OldPath))).Select(move => move.OldPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var scopesByPath = scopes.ToDictionary(move => move.OldPath, StringComparer.OrdinalIgnoreCase);
        // Keeps only paths whose canonical form differs from the stored one, so a path already
        // canonical yields no move.
        var atomicMoves = allPaths
            .Select(path => (OldPath: path, NewPath: MediaLocationStore.Canonicalise(path).FullPath))
            .Where(move => !string.Equals(move.OldPath, move.NewPath, StringComparison.OrdinalIgnoreCase))
            .Select(move =>
            {
                // A path with a matching scope gets its provider data; any other path gets empty
                // strings for those fields.
                var scope = scopesByPath.GetValueOrDefault(move.OldPath);
                return new TmdbMetadataPathMove(
                    scope?.ProviderKind ?? "", scope?.ProviderId ?? "", move.OldPath, move.NewPath,
                    scope?.MediaType ?? "", scope?.LibraryRootPath ?? "");
            })
            .ToArray();
        // Archives are only queried when a restore operation id is given.
        IReadOnlyList<RenameDisplacedMedia> restored = restoreOperationId == null
            ? Array.Empty<RenameDisplacedMedia>()
            : await _backgroundTaskScheduler.Schedule<IReadOnlyList<RenameDisplacedMedia>>(
                "rename.catalog.archives",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Sql,
                _ => RenameMetadataSnapshotService.ListRestorable(owners, restoreOperationId)).ConfigureAwait(false);
        var validation = await _backgroundTaskScheduler.Schedule(
            "rename.catalog.preflight",
            BackgroundWorkPriority.Interaction,
            BackgroundResource.Sql,
            cancellation =>
            {
                // A restore with nothing restorable returns an empty validation and skips the
                // catalogue check.
                if (restoreOperationId != null
                    && restored.Count == 0)
                    return new RenameCatalogueValidation(
                        new Dictionary<string, string>(),
                        Array.Empty<RenameDisplacedMedia>());
                return OrganizerService.ValidateRenameCatalogue(
                    operations, expected, atomicMoves, restored,
                    restoreOperationId, owners, cancellation);
            }).ConfigureAwait(false);
        // The plan carries only the number of scopes, not the scope moves themselves.
        return new RenameCataloguePlan(snapshot.Series, snapshot.Recent, atomicMoves,
            scopes.Length, validation.Identities, validation.Displaced, restored, restoreOperationId);
    }
}
