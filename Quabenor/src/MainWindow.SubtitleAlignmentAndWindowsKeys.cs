/*
 * Adds four things to the main window: previews of subtitles aligned to the audio, the choice of
 * which media or library a background task is shown against, saving of interface settings, and
 * first-run TMDb setup. It also has a low-level keyboard hook that changes how Windows shell
 * shortcuts behave during fullscreen playback. An alignment run writes a temporary SRT and adds it
 * as a selected external track. It records that in `_subtitleAlignmentPreview`, which the restore,
 * save-copy and clear methods later undo, copy or discard. The keyboard hook posts most window
 * work to the dispatcher, and pending flags carry Win+M, Win+Down and Win+D through the fullscreen
 * exit in three stages: Schedule, Queue, Complete. The Complete methods act only when the window
 * is out of fullscreen and no transition is running.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using Drawing = System.Drawing;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using FusePlayer.Controls;
using TmdbMediaMetadata = FusePlayer.Models.TmdbMediaMetadata;


namespace FusePlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs one alignment pass for the dialog. The run publishes its own cancellation source in
    /// `_subtitleAlignmentCancellation`, so a later run or `ClearSubtitleAlignment` makes it
    /// inactive. After each await the run checks it is still the active one before touching the
    /// player. On success the aligned file becomes the selected track and the subtitle delay takes
    /// the audio delay. A preview is recorded and Save is enabled. Every exit reports one message
    /// to the dialog if that dialog is still shown.
    /// </summary>
    private async Task AnalyzeSubtitleAsync(TrackSyncDialog dialog, MpvMedia media, SubtitleAlignmentInput input, int audioId, int subtitleId)
    {
        // Local, so the outer finally disposes it however the run ends; the field only borrows the
        // reference.
        var alignmentCancellation = new CancellationTokenSource();
        // This run is the active one while its source is still published, not cancelled, and
        // the same media is loaded.
        bool IsActiveSubtitleAnalysis() => ReferenceEquals(_subtitleAlignmentCancellation, alignmentCancellation)
            && !alignmentCancellation.IsCancellationRequested && ReferenceEquals(_currentMedia, media);
        try
        {
        // Replacing the field makes any earlier run's `IsActiveSubtitleAnalysis` false. It does
        // not cancel that run's token.
        _subtitleAlignmentCancellation = alignmentCancellation;
        dialog.SetSubtitleAlignmentState(
            busy: true,
            canSave: false,
            LocalizationService.GetKey("Playback.SubtitleAlignment.Analyzing"));
        // Default outcome: if the aligner returns null, the dialog shows this no-match message.
        var message = LocalizationService.GetKey("Playback.SubtitleAlignment.NoMatch");
        // Holds the path of a file this method still owns. The finally deletes it unless ownership
        // has moved to the preview.
        string? temporary = null;
        try
        {
            // The aligner runs on a thread-pool thread under the scheduler at playback-critical
            // CPU priority. The run's token goes to the scheduler and the scheduler's token goes
            // to the work. A cancellation raised there reaches the OperationCanceledException
            // handler below.
            var result = await _backgroundTaskScheduler.ScheduleAsync(
                "player.subtitle-alignment",
                BackgroundWorkPriority.PlaybackCritical,
                BackgroundResource.Cpu,
                token => Task.Run(() => SubtitleAudioAligner.AlignFirstCue(
                    input,
                    token), token),
                cancellationToken: alignmentCancellation.Token);
            // A null result keeps the no-match message. A superseded run stops here without
            // touching the player.
            if (result == null || !IsActiveSubtitleAnalysis())
            {
                return;
            }

            // A fresh GUID in "N" format (32 hex digits) gives each run its own name.
            // FileMode.CreateNew below throws IOException if the name already exists, and that is
            // reported as a failure.
            temporary = Path.Combine(
                Path.GetTempPath(),
                $"Quabenor-SubtitleSync-{Guid.NewGuid():N}.srt");
            // The file is written as UTF-8 without a byte-order mark, with exclusive access while
            // writing.
            await using (var file = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: true))
            await using (var writer = new StreamWriter(
                file,
                new UTF8Encoding(false)))
            {
                // This write is cancellable. If it is cancelled, `temporary` is still set, so the
                // finally deletes the partly written file.
                await writer.WriteAsync(result.Text.AsMemory(), alignmentCancellation.Token);
            }

            // A bounded, cancellable file operation can finish after the user
            // closed the dialog. Never attach a new external track then.
            if (!IsActiveSubtitleAnalysis())
            {
                return;
            }

            // Captured before any change so that both the rollback below and a later restore can
            // put back the user's delay.
            var previousDelay = _subtitleSyncMilliseconds;
            // -1 marks failure: either the player refused the file, or it gives no id for that
            // path.
            var track = _mediaPlayer.AddSubtitle(temporary, select: true)
                ? _mediaPlayer.GetExternalSubtitleId(temporary)
                : -1;
            // Short-circuit order: the track is selected only if it exists, and the delay is set
            // only if the selection worked. The aligned text was timed against the audio, so the
            // subtitle delay is given the audio delay.
            if (track < 0
                || !_mediaPlayer.SetSpu(track)
                || !_mediaPlayer.SetTrackSynchronization(
                    _videoSyncMilliseconds,
                    _audioSyncMilliseconds,
                    _audioSyncMilliseconds))
            {
                // Rollback in reverse: reselect the original subtitle track, drop the added track,
                // then put back the previous subtitle delay.
                _mediaPlayer.SetSpu(subtitleId);
                _mediaPlayer.RemoveExternalSubtitle(track);
                _mediaPlayer.SetTrackSynchronization(
                    _videoSyncMilliseconds,
                    _audioSyncMilliseconds,
                    previousDelay);
                // The temporary path is still set here, so the finally deletes the file after this
                // return.
                message = LocalizationService.GetKey("Playback.SubtitleAlignment.Failed");
                return;
            }

            // Records everything `ClearSubtitleAlignment` needs to undo the preview: the media,
            // file path, added track id, original track id and original delay.
            _subtitleAlignmentPreview = new SubtitleAlignmentPreview(
                media,
                temporary,
                track,
                subtitleId,
                previousDelay);
            // Ownership of the file passes to the preview. Clearing the local stops the finally
            // from deleting a file the player now has loaded.
            temporary = null;

            // The audio-versus-subtitle offset becomes the normal offset that is
            // saved by the surrounding adjustment session. Cancel restores it.
            _subtitleSyncMilliseconds = _audioSyncMilliseconds;
            // The dialog shows the new values, so saving the adjustment session stores the
            // audio-aligned offset.
            dialog.SetSynchronization(new TrackSynchronization(
                _videoSyncMilliseconds,
                _audioSyncMilliseconds,
                _subtitleSyncMilliseconds));
            message = LocalizationService.GetKey("Playback.SubtitleAlignment.Preview");
        }
        // Cancellation is intentionally deterministic and observable. The
        // player remains usable; no speculative partial subtitle is exposed.
        catch (OperationCanceledException)
        {
            // Reached when `ClearSubtitleAlignment` cancels the run or the scheduler or aligner
            // cancels; any unfinished file is removed in the finally.
            message = LocalizationService.GetKey("Playback.SubtitleAlignment.Cancelled");
        }
        catch (Exception ex) when (ex is IOException
            or InvalidDataException
            or UnauthorizedAccessException
            or DecoderFallbackException
            or System.ComponentModel.Win32Exception
            or DllNotFoundException
            or BadImageFormatException
            or TypeInitializationException
            or RegexMatchTimeoutException)
        {
            // Only the exception type name is traced, not its message.
            UiPerformanceTrace.Event("SUBTITLE_AUTO_ALIGN_FAILED", "kind=" + ex.GetType().Name);
            // Only a FileNotFoundException whose Message is exactly that text gets the
            // missing-tool message. Every other listed failure gets the generic one.
            message = ex is FileNotFoundException
                { Message: "FFmpeg" }
                ? LocalizationService.GetKey("Playback.SubtitleAlignment.FfmpegMissing")
                : LocalizationService.GetKey("Playback.SubtitleAlignment.Failed");
        }
        finally
        {
            // Every local preview failure, cancellation, and invalid result
            // must leave no user-visible secondary subtitle behind.
            if (temporary != null)
            {
                // Best-effort: delete errors are swallowed, so cleanup cannot replace the message
                // with a new exception.
                DeleteSubtitlePreviewFile(temporary);
            }

            // The field is cleared only if no newer run has replaced it, so a newer run's source
            // can still be cancelled.
            if (ReferenceEquals(
                _subtitleAlignmentCancellation,
                alignmentCancellation))
            {
                _subtitleAlignmentCancellation = null;
            }

            // The dialog is updated only while it is visible and is still the window's sync
            // dialog. Save is enabled whenever a preview is recorded.
            if (dialog.IsVisible && ReferenceEquals(_trackSyncDialog, dialog))
            {
                dialog.SetSubtitleAlignmentState(
                    busy: false,
                    canSave: _subtitleAlignmentPreview != null,
                    message);
            }
        }
        }
        finally
        {
            // Disposed only after the inner finally has dropped the shared reference to this
            // source.
            alignmentCancellation?.Dispose();
        }
    }

    /// <summary>
    /// Undo action: `ClearSubtitleAlignment` with restore puts back the original track and delay.
    /// The dialog then shows those values. The order matters, because the clear sets the state to
    /// Ready and the call below replaces that with Restored.
    /// </summary>
    private void RestoreSubtitleAlignment(TrackSyncDialog dialog)
    {
        ClearSubtitleAlignment(restoreTrack: true);
        dialog.SetSynchronization(new TrackSynchronization(
            _videoSyncMilliseconds,
            _audioSyncMilliseconds,
            _subtitleSyncMilliseconds));
        dialog.SetSubtitleAlignmentState(
            busy: false,
            canSave: false,
            LocalizationService.GetKey("Playback.SubtitleAlignment.Restored"));
    }

    /// <summary>
    /// Saves a user copy of the preview file. It does nothing unless both a preview and a playing
    /// file path exist. The suggested name is the playing file's base name plus ".aligned.srt",
    /// e.g. "Film.mkv" becomes "Film.aligned.srt". The save dialog does not prompt on overwrite,
    /// but File.Copy with overwrite false throws IOException when the target exists, which shows
    /// the copy-failed message.
    /// </summary>
    private void SaveSubtitleAlignmentCopy(TrackSyncDialog dialog)
    {
        if (_subtitleAlignmentPreview is not { } preview
            || GetPlayingFileLocation() is not { } playingPath)
        {
            return;
        }

        var saveFileDialog = new SaveFileDialog
        {
            Title = LocalizationService.GetKey("Playback.SubtitleAlignment.SaveCopy"),
            DefaultExt = ".srt",
            Filter = "SubRip (*.srt)|*.srt",
            FileName = Path.GetFileNameWithoutExtension(playingPath) + ".aligned.srt",
            OverwritePrompt = false
        };
        // The modal dialog lets the preview be cleared or replaced while it is open. The reference
        // check means only the preview that was shown when Save was pressed gets copied.
        if (saveFileDialog.ShowDialog(dialog) != true
            || !ReferenceEquals(_subtitleAlignmentPreview, preview))
        {
            return;
        }

        try
        {
            // Save stays enabled after success and after failure, so another copy can be tried.
            File.Copy(preview.Path, saveFileDialog.FileName, overwrite: false);
            dialog.SetSubtitleAlignmentState(
                busy: false,
                canSave: true,
                LocalizationService.GetKey("Playback.SubtitleAlignment.CopySaved"));
        }
        catch (IOException)
        {
            dialog.SetSubtitleAlignmentState(
                busy: false,
                canSave: true,
                LocalizationService.GetKey("Playback.SubtitleAlignment.CopyFailed"));
        }
        catch (UnauthorizedAccessException)
        {
            dialog.SetSubtitleAlignmentState(
                busy: false,
                canSave: true,
                LocalizationService.GetKey("Playback.SubtitleAlignment.CopyFailed"));
        }
    }

    /// <summary>
    /// Discards the current preview. `restoreTrack` decides whether the original subtitle track and
    /// delay come back. Cancelling first means an in-flight run cannot attach a track after the
    /// clear, even when there is no preview yet.
    /// </summary>
    private void ClearSubtitleAlignment(bool restoreTrack)
    {
        _subtitleAlignmentCancellation?.Cancel();

        var preview = _subtitleAlignmentPreview;
        if (preview == null)
        {
            return;
        }

        // Cleared before the player calls, so the preview is gone even if the calls below go
        // wrong.
        _subtitleAlignmentPreview = null;
        // Track ids belong to the loaded file. If other media is now current, or the player's
        // loaded location no longer matches, the player is left alone and only the file is
        // deleted.
        if (ReferenceEquals(_currentMedia, preview.Media)
            && MediaLocationsMatch(
                preview.Media.Location,
                _mediaPlayer.LoadedLocation))
        {
            // Switches back only if the preview track is still selected; a track the user picked
            // since then is kept.
            if (restoreTrack
                && _mediaPlayer.SelectedTrackSource(true).Track
                == preview.Track)
            {
                _mediaPlayer.SetSpu(preview.OriginalTrack);
            }

            // The added track is removed in both modes. Without restore, the current subtitle
            // delay is kept.
            _mediaPlayer.RemoveExternalSubtitle(preview.Track);
            if (restoreTrack)
            {
                _subtitleSyncMilliseconds = preview.OriginalDelay;
                _mediaPlayer.SetTrackSynchronization(
                    _videoSyncMilliseconds,
                    _audioSyncMilliseconds,
                    _subtitleSyncMilliseconds);
            }
        }

        // The temporary file is deleted whether or not the player was touched.
        DeleteSubtitlePreviewFile(preview.Path);
        // Resets a visible dialog to Ready with Save disabled. Callers that want a different
        // message set it afterwards.
        if (_trackSyncDialog?.IsVisible == true)
        {
            _trackSyncDialog.SetSubtitleAlignmentState(
                busy: false,
                canSave: false,
                LocalizationService.GetKey("Playback.SubtitleAlignment.Ready"));
        }
    }

    /// <summary>
    /// Deletes a preview file. IO and access errors are ignored, because a file the player still
    /// holds open must not break cleanup. File.Delete does not throw for a missing file.
    /// </summary>
    private static void DeleteSubtitlePreviewFile(string temporary)
    {
        try
        {
            File.Delete(temporary);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Chooses what a background task over `targets` is shown as. A single target gets its TMDb
    /// display element, keyed by its media id or by the path if it has none. Several targets
    /// collapse to one series or one movie only if every record agrees. Otherwise, or with no
    /// targets, the library is used. Any error other than out-of-memory is traced: a single target
    /// then falls back to a plain media element for its path, and several targets fall back to the
    /// library.
    /// </summary>
    private BackgroundTaskElement SynchronizationDisplayElement(
        MediaLibraryData library,
        IReadOnlyCollection<string>? targets,
        IReadOnlyDictionary<string, TmdbMediaMetadata>? records = null)
    {
        // Public metadata contributes the series / movie identity when every
        // target shares it.
        if (targets is { Count: > 0 })
        {
            var firstPath = targets.First();
            try
            {
                // Records are loaded from the repository only when the caller did not pass them.
                records ??= _mediaRepository.LoadForFiles(targets);
                if (targets.Count == 1)
                {
                    var metadata = records.GetValueOrDefault(firstPath);
                    var id = _mediaRepository
                        .FindMediaIds(new[] { firstPath })
                        .GetValueOrDefault(firstPath)
                        ?? firstPath;
                    return TmdbMetadataService.DisplayElement(
                        metadata,
                        firstPath,
                        id);
                }

                var selectedMetadata = targets
                    .Select(file => records.GetValueOrDefault(file))
                    .ToArray();
                var first = selectedMetadata.FirstOrDefault();
                // Series id: `SeriesTmdbId` if set, otherwise `TmdbId` for a "tv" record,
                // otherwise 0. An episode with series id 42 gives 42, a "tv" record with no series
                // id and TmdbId 42 gives 42, and a movie gives 0.
                var seriesId = first?.SeriesTmdbId
                    ?? (first?.MediaType == "tv" ? first.TmdbId : 0);
                // A positive id needs a non-null first record. `All` then rejects any missing
                // record or any item with a different series id, so one stray file sends the task
                // to the library element.
                if (seriesId > 0
                    && selectedMetadata.All(item =>
                        item != null
                        && (item.SeriesTmdbId
                            ?? (item.MediaType == "tv" ? item.TmdbId : 0)) == seriesId))
                {
                    return BackgroundTaskElementResolver.Media(
                        $"tmdb:tv:{seriesId}",
                        EpisodeTitleResolver.SeriesTitle(first!.DisplayTitle));
                }

                // Same rule for movies: every record must be a movie with the first record's
                // TmdbId.
                if (first?.MediaType == "movie"
                    && first.TmdbId > 0
                    && selectedMetadata.All(item =>
                        item?.MediaType == "movie"
                        && item.TmdbId == first.TmdbId))
                {
                    return BackgroundTaskElementResolver.Media(
                        $"tmdb:movie:{first.TmdbId}",
                        first.DisplayTitle);
                }
            }
            catch (Exception exception)
            when (exception is not OutOfMemoryException)
            {
                UiPerformanceTrace.Event(
                    "TASK_ELEMENT_RESOLUTION_FALLBACK",
                    exception.Message);
                // With several targets a failure falls through to the library element below.
                if (targets.Count == 1)
                {
                    return BackgroundTaskElementResolver.Media(
                        firstPath,
                        null,
                        firstPath);
                }
            }
        }

        // Fallback for no targets, mixed targets or a multi-target failure.
        return BackgroundTaskElementResolver.Library(
            LibraryIndexStore.GetLibraryKey(library),
            library.Name);
    }

    /// <summary>
    /// Creates the expanding-text controllers for the synopsis and the actor biography, each bound
    /// to its text and toggle panel, and disposes both when the window closes.
    /// </summary>
    private void InitializeTextDisclosure()
    {
        _synopsisDisclosure = new ExpandableTextController(
            LibraryDetailOverviewText,
            LibraryDetailOverviewTogglePanel,
            TextDisclosureKind.MediaSynopsis);
        _biographyDisclosure = new ExpandableTextController(
            LibraryPersonBiographyText,
            LibraryPersonBiographyExpandedTogglePanel,
            TextDisclosureKind.ActorBiography);
        Closed += (_, _) =>
        {
            _synopsisDisclosure.Dispose();
            _biographyDisclosure.Dispose();
        };
    }

    /// <summary>
    /// Persists the complete interface-presentation group atomically.
    /// Unsaved draft values remain session-only; no previously persisted
    /// setting is partially replaced by this operation.
    /// </summary>
    private async Task<bool> SaveInterfacePresentationOnlyAsync(
        ThemeSettings theme,
        ContextMenuSettings menus,
        CardQuickActionSettings quickActions,
        TextDisclosureSettings textDisclosure,
        BigInteger navigationHistoryRetentionDays)
    {
        ThemeSettings accepted;
        ContextMenuSettings acceptedMenus;
        CardQuickActionSettings acceptedQuickActions;
        // Stays true for the whole call, including the awaited disk work; the finally clears it on
        // every path.
        _presentationSavePending = true;
        try
        {
            // Validation and normalisation run on the calling thread before scheduling. An
            // exception from them goes to the catch below, which reports a failure.
            accepted = theme.ValidatedCopy();
            acceptedMenus = ContextMenuCatalog.Normalize(menus);
            acceptedQuickActions = CardQuickActionCatalog.Normalize(quickActions);
            // Disk work at interaction priority; the scheduler's cancellation token is ignored.
            var saved = await _backgroundTaskScheduler.Schedule(
                "settings.presentation",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Disk,
                _ =>
                {
                    // The lock serialises this write with other session saves. The write is
                    // refused while the window is closing, while a backup restoration runs, or
                    // after one has been applied in this process. A false result from the store is
                    // also a refusal.
                    lock (_sessionSaveLock)
                    {
                        if (_isClosing
                            || QuabenorBackupService.RestorationInProgress
                            || QuabenorBackupService.RestorationAppliedThisProcess
                            || !_sessionStore.SaveInterfacePresentation(
                                accepted,
                                acceptedMenus,
                                acceptedQuickActions,
                                textDisclosure,
                                navigationHistoryRetentionDays))
                        {
                            return false;
                        }
                        // Install the newly durable state.
                        _themeSettings = accepted;
                        _contextMenus.Load(acceptedMenus);
                        _cardQuickActions = acceptedQuickActions;
                        _textDisclosureSettings = textDisclosure;
                        // Negative retention is clamped, e.g. -5 becomes 0. The store receives the
                        // unclamped value.
                        _navigationHistoryRetentionDays =
                            BigInteger.Max(BigInteger.Zero, navigationHistoryRetentionDays);
                        // This explicit save intentionally supersedes an
                        // older asynchronous close snapshot.
                        Interlocked.Increment(ref _sessionSynchronousSaveGeneration);
                        return true;
                    }
                });

            // If closing began during the await, nothing is reported, and false is returned even
            // when the write succeeded.
            if (_isClosing)
            {
                return false;
            }

            // The fields still hold the last saved values, so applying them again takes back any
            // unsaved draft theme or disclosure settings shown live.
            if (!saved)
            {
                // Keep the current application behavior while the storage
                // problem is reported.
                ThemeService.Apply(_themeSettings);
                TextDisclosureService.Apply(_textDisclosureSettings);
                ShowToast(
                    "Les réglages d’interface n’ont pas pu être enregistrés. Les réglages précédents sont conservés.");
            }
            else
            {
                // On success the retention and quick-action settings are pushed to the services
                // that use them.
                _navigationService.SetRecentRetentionDays(_navigationHistoryRetentionDays);
                ApplyCardQuickActionSettings();
                UiPerformanceTrace.Event(
                    "ACCENT_PREFERENCE_SAVED",
                    $"accent={accepted.Effective.Accent} source=session.json atomic=true");
                UiPerformanceTrace.Event("CONTEXT_MENU_SETTINGS_SAVED", "contexts=7");
            }
            return saved;
        }
        catch (Exception ex)
        {
            // Catches anything, including validation errors, and reports it like a refused save,
            // except during close.
            UiPerformanceTrace.Event(
                "INTERFACE_PRESENTATION_SAVE_FAILED",
                ex.GetType().Name + ": " + ex.Message);
            if (!_isClosing)
            {
                ThemeService.Apply(_themeSettings);
                TextDisclosureService.Apply(_textDisclosureSettings);
                ShowToast(
                    "Les réglages d’interface n’ont pas pu être enregistrés. Les réglages précédents sont conservés.");
            }
            return false;
        }
        finally
        {
            _presentationSavePending = false;
        }
    }

    /// <summary>
    /// Offers TMDb setup at startup unless the window is closing or credentials are already
    /// configured. A blank token skips setup. A token is saved and validated as network work with
    /// no cancellation. On success the service is rebuilt, the dialog closed, current media
    /// refreshed and library enrichment started. On failure the dialog stays open with the message,
    /// and a retry re-enters this method with the same dialog.
    /// </summary>
    private async Task OfferTmdbSetupAtStartupAsync(TmdbSetupDialog? retry = null)
    {
        if (_isClosing)
        {
            return;
        }

        var client = new TmdbApiClient();
        if (client.IsConfigured)
        {
            return;
        }

        // A retry reuses its open dialog instead of showing a new one. A null result from TryShow
        // ends setup.
        var dialog = retry ?? TmdbSetupDialog.TryShow(this);
        if (dialog == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(dialog.Token))
        {
            DiagnosticLogService.Info("Startup TMDb setup skipped without token.");
            return;
        }

        dialog.SetBusy(true, LocalizationService.GetKey("Settings.Tmdb.Enabling"));
        // The token is read once, before the await, so the value that is validated is the one that
        // was shown.
        var token = dialog.Token;
        try
        {
            var result = await _backgroundTaskScheduler.ScheduleAsync(
                "tmdb.setup",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Network,
                cancellationToken => TmdbMetadataService.SaveCredentialsAndValidateAsync(token, cancellationToken),
                cancellationToken: CancellationToken.None);

            if (_isClosing)
            {
                return;
            }

            if (result.Success)
            {
                // Both fields receive the same new service instance.
                _tmdb = new TmdbMetadataService(null, null, _mediaRepository);
                _tmdbMetadataService = _tmdb;
                DiagnosticLogService.Info($"Startup TMDb setup saved accounts={result.AccountCount}.");
                // A count above one uses the plural message with the count filled in; otherwise
                // the single-account message.
                ShowToast(result.AccountCount > 1
                    ? string.Format(
                        LocalizationService.Get("TMDb est activé pour {0} comptes."),
                        result.AccountCount)
                    : LocalizationService.Get("TMDb est activé."));
                dialog.Close();
                await RefreshCurrentMediaTmdbAsync();

                // First-run metadata is a contextual clean completion across
                // all loaded cards. A TMDb failure stays isolated per
                // library and never rolls back locally scanned files.
                if (AreTmdbMetadataTogglesActive())
                {
                    // Fire-and-forget: the result is discarded and setup returns before enrichment
                    // ends.
                    _ = EnrichKnownLibrariesWithBulkMetadataAsync(
                        "personnalité",
                        _mediaLibraries);
                }
                return;
            }

            // Re-enables the dialog with the failure message so another token can be entered.
            dialog.SetBusy(false, result.Message);
            ShowToast(result.Message);
            DiagnosticLogService.Warn($"Startup TMDb setup failed: {result.Message}");
        }
        catch (Exception ex)
        {
            // Any other exception gets the default failure text; only its type name is logged.
            dialog.SetBusy(false, LocalizationService.GetKey("Settings.Tmdb.DefaultFailure"));
            ShowToast(LocalizationService.Get("Impossible d’enregistrer la clé TMDb."));
            DiagnosticLogService.Warn($"Startup TMDb setup failed: {ex.GetType().Name}");
        }

        // The next token enabled in the open dialog is checked the same way.
        if (dialog.WaitForRetry())
        {
            // Passing the dialog as `retry` skips showing it again but repeats the closing and
            // configured checks. Each retry adds one nested await.
            await OfferTmdbSetupAtStartupAsync(dialog);
        }
    }

    /// <summary>
    /// Low-level keyboard hook for the Windows shortcuts Win+M, Win+D and
    /// Win+Down, and for moving the window to an adjacent monitor with
    /// Win+Shift+arrow.
    /// </summary>
    private IntPtr WindowMoveKeyboardHook(int code, IntPtr wParam, IntPtr lParam)
    {
        // A negative code must go straight to CallNextHookEx, as the hook contract requires, and a
        // null data pointer cannot be read.
        if (code >= 0 && lParam != IntPtr.Zero)
        {
            var keyboardInput = Marshal.PtrToStructure<LowLevelKeyboardData>(lParam);
            var virtualKey = unchecked((int)keyboardInput.VirtualKeyCode);
            // A replayed event is recognised only when Windows marks it as injected and it carries
            // the replay marker. Such events skip all handling below and go to the next hook, so
            // the replayed Win+D reaches the shell.
            var replayedDesktopShortcut = (keyboardInput.Flags & LlInjectedFlag) != 0 &&
                                          keyboardInput.ExtraInfo == DesktopShortcutReplayMarker;
            if (!replayedDesktopShortcut)
            {
                // Quabenor replays Windows+D as one marked sequence; that replay
                // is passed through untouched.
                var message = wParam.ToInt32();
                if (message is LlKeyUp or LlSysKeyUp)
                {
                    if (virtualKey is VkDown or VkD or VkM)
                    {
                        // A released key is forgotten, so the next press counts as a new start.
                        _windowsGlobalShortcutKeysDown.Remove(virtualKey);
                    }
                }
                else if (message is LlKeyDown or LlSysKeyDown)
                {
                    // Handle only the edge that starts each Down/D shortcut;
                    // later key-repeat messages pass through.
                    if (virtualKey is VkDown or VkD or VkM &&
                        _windowsGlobalShortcutKeysDown.Add(virtualKey) ||
                        virtualKey == VkM)
                    {
                        // Control/Alt combinations retain their Windows or
                        // other app meaning.
                        if (IsWindowsKeyPressed() && !IsControlOrAltPressed())
                        {
                            // Shift is read once, so all branches below see the same modifier
                            // state.
                            var shiftCommand = IsWindowsShiftPressed();
                            if (virtualKey == VkM)
                            {
                                // The Win+M key is not swallowed here. It still goes on to the
                                // next hook after the minimize is scheduled.
                                if (!shiftCommand && _isFullscreen && IsQuabenorForegroundWindow())
                                {
                                    // Win+M from fullscreen playback leaves
                                    // fullscreen first, then minimizes.
                                    ScheduleWindowsMinimizeAfterFullscreenExit();
                                }
                                else if (shiftCommand || IsQuabenorForegroundWindow())
                                {
                                    // Also handle Shift+Win+M restoration.
                                    Dispatcher.BeginInvoke(
                                        () => SuspendTopmostForWindowsCommand(false),
                                        System.Windows.Threading.DispatcherPriority.Input);
                                }
                            }
                            else if (virtualKey == VkD && !shiftCommand)
                            {
                                // From fullscreen the key is consumed and the
                                // shortcut replayed once fullscreen is left.
                                // Otherwise the original key event passes
                                // through after topmost is suspended.
                                if (_isFullscreen && IsQuabenorForegroundWindow())
                                {
                                    // The Win+D press is swallowed while fullscreen.
                                    // `CompleteWindowsDesktopToggleAfterFullscreenExit` replays it
                                    // later.
                                    ScheduleWindowsDesktopToggleAfterFullscreenExit();
                                    // A nonzero return stops the key from reaching other hooks and
                                    // the target window.
                                    return new IntPtr(1);
                                }

                                // Posted at input priority without waiting; topmost is suspended
                                // with no restore pending.
                                Dispatcher.BeginInvoke(
                                    () => SuspendTopmostForWindowsCommand(false),
                                    System.Windows.Threading.DispatcherPriority.Input);
                            }
                            else if (virtualKey == VkDown &&
                                     !shiftCommand &&
                                     _isFullscreen &&
                                     IsQuabenorForegroundWindow())
                            {
                                // Win+Down from fullscreen leaves fullscreen
                                // first, then minimizes the window.
                                ScheduleWindowsMinimizeAfterFullscreenExit();
                            }
                        }
                    }
                }
                // Checked for every key-down, separately from the block above.
                // `TryGetVirtualKeyDirection` gives the direction of the pressed key or fails.
                if (message is LlKeyDown or LlSysKeyDown &&
                    IsWindowsShiftPressed() &&
                    TryGetVirtualKeyDirection(virtualKey, out var direction) &&
                    IsQuabenorForegroundWindow())
                {
                    // On the UI thread the move runs at once, and the key is swallowed only if the
                    // move succeeded.
                    if (Dispatcher.CheckAccess())
                    {
                        if (!_isClosing && MoveWindowToAdjacentMonitor(direction))
                        {
                            return new IntPtr(1);
                        }
                    }
                    else
                    {
                        // Never synchronously enter the Dispatcher from the
                        // low-level hook: the UI may already be waiting for
                        // Explorer while Explorer waits for this callback.
                        Dispatcher.BeginInvoke(
                            () =>
                            {
                                if (!_isClosing)
                                {
                                    MoveWindowToAdjacentMonitor(direction);
                                }
                            },
                            System.Windows.Threading.DispatcherPriority.Input);
                        // Off the UI thread the move result is not known yet, so the key is
                        // swallowed whenever a move has been posted.
                        return new IntPtr(1);
                    }
                }
            }
        }

        // Every event that was not swallowed goes to the next hook.
        return CallNextHookEx(_windowMoveKeyboardHook, code, wParam, lParam);
    }

    /// <summary>
    /// First stage of minimize-after-fullscreen, called from the hook. It sets no flag itself, so
    /// repeated presses can post several times. Queue's own pending check lets only the first of
    /// those act.
    /// </summary>
    private void ScheduleWindowsMinimizeAfterFullscreenExit()
    {
        if (_isClosing || !_isFullscreen || _pendingWindowsMinimizeAfterFullscreenExit)
        {
            return;
        }

        // Never call ToggleFullscreen synchronously from the low-level hook;
        // defer it to the dispatcher.
        Dispatcher.BeginInvoke(
            QueueWindowsMinimizeAfterFullscreenExit,
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// First stage of Win+D from fullscreen. Unlike minimize, the pending flag is set here on the
    /// hook's thread, so repeated presses before the dispatcher runs post only once.
    /// </summary>
    private void ScheduleWindowsDesktopToggleAfterFullscreenExit()
    {
        if (_isClosing || !_isFullscreen || _pendingWindowsDesktopToggleAfterFullscreenExit)
        {
            return;
        }

        // `QueueWindowsDesktopToggleAfterFullscreenExit` and the Complete method do nothing
        // without this flag.
        _pendingWindowsDesktopToggleAfterFullscreenExit = true;

        // Return from fullscreen first; the original Desktop command runs
        // once the window has been restored.
        Dispatcher.BeginInvoke(
            QueueWindowsDesktopToggleAfterFullscreenExit,
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// GetAsyncKeyState returns a negative value while the key is down, because the high bit is
    /// set. Either Windows key counts.
    /// </summary>
    private static bool IsWindowsKeyPressed() =>
        GetAsyncKeyState(VkLeftWindows) < 0 || GetAsyncKeyState(VkRightWindows) < 0;

    private static bool IsControlOrAltPressed() =>
        // Combined modifiers are other applications' shortcuts, not Windows's
        // single-window or Show Desktop commands.
        GetAsyncKeyState(VkControl) < 0 || GetAsyncKeyState(VkMenu) < 0;

    /// <summary>
    /// Second stage, on the dispatcher. It marks minimize as pending and records that the minimize
    /// came from fullscreen, then leaves fullscreen. If a transition is already running, the flag
    /// stays set and the work is left to `CompleteWindowsMinimizeAfterFullscreenExit`.
    /// </summary>
    private void QueueWindowsMinimizeAfterFullscreenExit()
    {
        if (_isClosing || !_isFullscreen || _pendingWindowsMinimizeAfterFullscreenExit)
        {
            return;
        }

        _pendingWindowsMinimizeAfterFullscreenExit = true;
        _windowsCommandMinimizedFromFullscreen = true;
        if (!_fullscreenTransitionInProgress && _isFullscreen)
        {
            ToggleFullscreen();
            return;
        }

        if (!_fullscreenTransitionInProgress && !_isFullscreen)
        {
            CompleteWindowsMinimizeAfterFullscreenExit();
        }
    }

    /// <summary>
    /// Second stage for Win+D. If a fullscreen transition is running it returns with the flag still
    /// set. Otherwise it leaves fullscreen, or completes at once if the window is already windowed.
    /// </summary>
    private void QueueWindowsDesktopToggleAfterFullscreenExit()
    {
        if (_isClosing || !_pendingWindowsDesktopToggleAfterFullscreenExit ||
            _fullscreenTransitionInProgress)
        {
            return;
        }

        if (_isFullscreen)
        {
            ToggleFullscreen();
            return;
        }

        CompleteWindowsDesktopToggleAfterFullscreenExit();
    }

    /// <summary>
    /// Final stage. It can be called more than once: during a transition it waits, and while still
    /// fullscreen it toggles again. Only once the window is windowed does it clear the flag, drop
    /// topmost and minimise the window through its handle.
    /// </summary>
    private void CompleteWindowsMinimizeAfterFullscreenExit()
    {
        if (_isClosing || !_pendingWindowsMinimizeAfterFullscreenExit)
        {
            return;
        }

        if (_fullscreenTransitionInProgress)
        {
            // Wait until the fullscreen transition has finished.
            return;
        }

        if (_isFullscreen)
        {
            ToggleFullscreen();
            return;
        }

        _pendingWindowsMinimizeAfterFullscreenExit = false;
        SuspendTopmostForWindowsCommand(false);

        // Minimize the normal window itself so Win+M can restore it.
        if (_windowHandle != IntPtr.Zero)
        {
            // Without a handle the flag is still cleared and topmost dropped, but nothing is
            // minimised.
            ShowWindow(_windowHandle, SwMinimize);
        }
    }

    /// <summary>
    /// Final stage for Win+D. It runs only after fullscreen is left and no transition is running.
    /// </summary>
    private void CompleteWindowsDesktopToggleAfterFullscreenExit()
    {
        if (_isClosing || !_pendingWindowsDesktopToggleAfterFullscreenExit ||
            _fullscreenTransitionInProgress)
        {
            return;
        }

        if (_isFullscreen)
        {
            // Fullscreen is still active; leave it first and retry afterwards.
            ToggleFullscreen();
            return;
        }

        // The flag is cleared before the replay, so later calls do nothing.
        _pendingWindowsDesktopToggleAfterFullscreenExit = false;
        // Topmost is cleared on all of this process's windows before the chord is sent.
        SuspendTopmostForWindowsCommand(false);
        // Windows exposes no documented Show Desktop call. Replay the
        // original chord once, marked so the hook lets it through.
        keybd_event(
            VkLeftWindows,
            scanCode: 0,
            flags: 0,
            extraInfo: DesktopShortcutReplayMarker);
        keybd_event(
            VkD,
            scanCode: 0,
            flags: 0,
            extraInfo: DesktopShortcutReplayMarker);
        keybd_event(
            VkD,
            scanCode: 0,
            flags: KeyEventKeyUp,
            extraInfo: DesktopShortcutReplayMarker);
        keybd_event(
            VkLeftWindows,
            scanCode: 0,
            flags: KeyEventKeyUp,
            extraInfo: DesktopShortcutReplayMarker);
    }

    /// <summary>
    /// Starts or extends a topmost suspension. `_windowsCommandObservedInactive` is reset only when
    /// no suspension is active; an ongoing one keeps its value. Each call moves the earliest resume
    /// time forward and then demotes the windows.
    /// </summary>
    private void SuspendTopmostForWindowsCommand(bool restorePending)
    {
        if (_isClosing)
        {
            return;
        }

        // A new suspension starts without an observed inactive state.
        if (!_windowsCommandTopmostSuspended)
        {
            _windowsCommandObservedInactive = false;
        }

        _windowsCommandTopmostSuspended = true;
        _windowsCommandRestorePending = restorePending;

        // Give Shell a short, bounded quiet period before WPF re-asserts
        // topmost.
        _windowsCommandResumeNotBeforeTick = Environment.TickCount64 + 850;

        DemoteAllFuseWindowsForSystemCommand();
    }

    /// <summary>
    /// Releases the window's own active topmost, then walks every top-level window. It clears the
    /// topmost style on each one owned by this process, using the standard SWP flags so nothing
    /// moves, resizes, activates, changes owner z-order or redraws.
    /// </summary>
    private void DemoteAllFuseWindowsForSystemCommand()
    {
        const uint SwpNoRedraw = 0x0008;

        ReleaseActiveTopmost();

        // Enumerate every same-process top-level window and clear
        // WS_EX_TOPMOST, not just the main window.
        EnumWindows(static (window, _) =>
        {
            GetWindowThreadProcessId(window, out var windowProcessId);
            if (windowProcessId == Environment.ProcessId)
            {
                // Reads the extended style; only windows with the topmost bit get a SetWindowPos
                // call.
                var exStyle = GetWindowLongPtr(window, GwlExStyle).ToInt64();
                if ((exStyle & WsExTopmost) != 0)
                {
                    SetWindowPos(
                        window,
                        HwndNotTopmost,
                        0,
                        0,
                        0,
                        0,
                        SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder |
                        SwpNoRedraw);
                }
            }

            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// Marks a suspension with restore pending and sets the 850 ms earliest resume time. Unlike
    /// `SuspendTopmostForWindowsCommand`, it neither demotes windows nor resets the
    /// observed-inactive state.
    /// </summary>
    private void RequestTopmostRestoreAfterWindowsCommand()
    {
        _windowsCommandTopmostSuspended = true;
        _windowsCommandRestorePending = true;
        _windowsCommandResumeNotBeforeTick =
            Environment.TickCount64 + 850;
    }

    /// <summary>
    /// Delayed startup update check. Each call raises the generation, so an earlier call still
    /// waiting on its delay sees a mismatch and stops. It also stops when closing or when an update
    /// check already holds a cancellation source.
    /// </summary>
    private async void StartStableUpdateCheck()
    {
        var generation = ++_updateCheckGeneration;
        await Task.Delay(UpdateStartupDelay);
        if (_isClosing || generation != _updateCheckGeneration || _updateCancellation is not null)
        {
            return;
        }

        await CheckStableUpdateAsync(userInitiated: false);
    }

    /// <summary>
    /// Forwards to the home view model, so reads and writes change the view model's state directly.
    /// </summary>
    private bool _libraryHomeSnapshotAwaitingAuthoritativePreload
    {
        get => _homeViewModel.AwaitingAuthoritativePreload;
        set => _homeViewModel.AwaitingAuthoritativePreload = value;
    }

    private bool _libraryHomeFirstRenderReported
    {
        get => _homeViewModel.FirstRenderReported;
        set => _homeViewModel.FirstRenderReported = value;
    }

    private int _libraryHomeValidStateCount
    {
        get => _homeViewModel.ValidStateCount;
        set => _homeViewModel.ValidStateCount = value;
    }

    /// <summary>
    /// Alternating description and pattern entries for a file dialog: all media including playlist
    /// files, video only, audio only, and any file. Each description is localised at read time.
    /// </summary>
    private string MediaFileFilter =>
        $"{LocalizationService.Get("Médias")}|*.mkv;*.mp4;*.avi;*.mov;*.webm;*.wmv;*.m4v;*.ts;*.m2ts;*.mp3;*.flac;*.wav;*.aac;*.ogg;*.opus;*.m3u;*.m3u8|{LocalizationService.Get("Vidéos")}|*.mkv;*.mp4;*.avi;*.mov;*.webm;*.wmv;*.m4v;*.ts;*.m2ts|{LocalizationService.Get("Audio")}|*.mp3;*.flac;*.wav;*.aac;*.ogg;*.opus|{LocalizationService.Get("Tous les fichiers")}|*.*";

    /// <summary>
    /// Playlist export folder under the storage root; computed on each read.
    /// </summary>
    private static string PlaylistsDirectory =>
        Path.Combine(StorageRootService.Root, "Exports", "Playlists");

    private IReadOnlyList<CustomPlaylistData> _customPlaylists =>
        _playlistService.Playlists;

    /// <summary>
    /// Setting a library first clears the genre state when the value is null or the current genre
    /// view has no entry for that library. Only then is the view model's library changed.
    /// </summary>
    private MediaLibraryData? _selectedMediaLibrary
    {
        get => _libraryViewModel.CurrentLibrary;
        set
        {
            if (_libraryGenreView is not null &&
                (value is null ||
                _libraryGenreView.ForLibrary(NavigationService.EnsureLibraryIdentity(value)) is null))
            {
                SetLibraryGenreState(null, null);
            }
            _libraryViewModel.CurrentLibrary = value;
        }
    }

    private Dictionary<string, CustomPlaylistData> _libraryEmbeddedPlaylists =>
        _libraryViewModel.EmbeddedPlaylists;

    private string? _libraryDetailMediaPath
    {
        get => _mediaDetailViewModel.CurrentPath;
        set => _mediaDetailViewModel.CurrentPath = value;
    }

    private TmdbMediaMetadata? _libraryDetailMetadata
    {
        get => _mediaDetailViewModel.CurrentMetadata;
        set => _mediaDetailViewModel.CurrentMetadata = value;
    }

    /// <summary>
    /// Returns the view model's own dictionary, so changes made through this property change the
    /// view model's cache.
    /// </summary>
    private Dictionary<string, TmdbMediaMetadata?> _libraryStableDetailMetadataByPath =>
        _mediaDetailViewModel.StableMetadataByPath;

    private HashSet<string> _libraryDetailMetadataHydrationPaths =>
        _mediaDetailViewModel.MetadataHydrationPaths;

    private int _libraryPersonTmdbId
    {
        get => _mediaDetailViewModel.PersonTmdbId;
        set => _mediaDetailViewModel.PersonTmdbId = value;
    }

}
