/*
 * Window logic for four areas: automatic audio-to-subtitle alignment, audio output health checks,
 * background task snapshots, and card quick actions. Alignment runs in the background and applies
 * a previewed audio delay. The user then keeps or restores that delay, and the
 * `_audioAlignmentCancellation` and `_audioAlignmentPreview` fields keep runs from overlapping.
 * Endpoint change events bump `_audioHealthRevision`, which makes the last output validation stale
 * and lets a new check run, retrying with a timed backoff. Quick-action refresh requests are
 * collected per path and applied in one deferred dispatcher pass. Watch and playlist changes
 * re-render only the cards and rows they affect.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shell;
using System.Timers;
using System.Windows.Threading;
using System.Windows.Shapes;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using FlowDirection = System.Windows.FlowDirection;
using IOPath = System.IO.Path;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works as a toggle. A call while an analysis runs only cancels it, and the running task's
        /// finally block then resets the field and the dialog. A new analysis starts only when no
        /// subtitle alignment is running or previewed, no audio preview is pending, and a source
        /// can be resolved for the current media.
        /// </summary>
        private void StartAudioAlignment(TrackSyncDialog dialog)
        {
            if (_audioAlignmentCancellation is not null)
            {
                _audioAlignmentCancellation.Cancel();
                return;
            }

            // Audio and subtitle alignment are mutually exclusive, because both are measured
            // against the track delays the other one changes.
            if (_subtitleAlignmentCancellation is not null || _subtitleAlignmentPreview is not null)
            {
                dialog.SetAudioAlignmentState(
                    false,
                    false,
                    LocalizationService.GetKey("Playback.AudioAlignment.FinishSubtitles"));
                return;
            }

            // The property pattern captures the current media once, so the analysis and its later
            // identity check use the same instance.
            if (!_audioAutoAlignmentEnabled
                || _audioAlignmentPreview is not null
                || _currentMedia is not { } media
                || !TryGetTrackAlignmentSource(media, out SubtitleAlignmentInput input, out int audioId, out int subtitleId))
            {
                dialog.SetAudioAlignmentState(
                    false,
                    false,
                    LocalizationService.GetKey("Playback.AudioAlignment.Unsupported"));
                return;
            }

            // The task is not awaited. It reports its outcome only through the dialog, and only
            // while that dialog is still the visible sync dialog.
            _ = AnalyzeAudioAlignmentAsync(dialog, media, input, audioId, subtitleId);
        }

        /// <summary>
        /// Measures the offset between the chosen audio and subtitle tracks and turns it into a new
        /// audio delay. It applies that delay to the player as an unsaved preview. The inner
        /// finally always clears this run's cancellation source and pushes the final message to the
        /// dialog; the outer finally disposes the source after that.
        /// </summary>
        private async Task AnalyzeAudioAlignmentAsync(
            TrackSyncDialog dialog,
            MpvMedia media,
            SubtitleAlignmentInput input,
            int audioId,
            int subtitleId)
        {
            CancellationTokenSource cancellation = new();
            string message;
            // Compares by reference, so switching to other media during the await makes the
            // estimate be thrown away, even if the same file is reopened.
            bool IsCurrentMedia() => ReferenceEquals(_currentMedia, media);
            try
            {
                // Storing the source here lets StartAudioAlignment and ClearAudioAlignment cancel
                // this run.
                _audioAlignmentCancellation = cancellation;
                long originalDelay = _audioSyncMilliseconds;
                long referenceDelay = _subtitleSyncMilliseconds;
                // This is the subtitle delay relative to the audio delay. For example, subtitles
                // at +300 ms and audio at +100 ms give 200, which is passed to the analyzer.
                long currentRelativeOffset = referenceDelay - originalDelay;
                dialog.SetAudioAlignmentState(
                    true,
                    false,
                    LocalizationService.GetKey("Playback.AudioAlignment.Analyzing"));

                // This default stays in place when the analyzer returns null or the media changed,
                // so both cases report no match.
                message = LocalizationService.GetKey("Playback.AudioAlignment.NoMatch");
                try
                {
                    // Runs as playback-critical CPU work. Audio stays suspended for the whole
                    // lambda because the using declaration releases it on return or exception, and
                    // the 150 ms wait before the analysis can itself be cancelled.
                    AudioAlignmentEstimate? estimate = await _backgroundTaskScheduler.ScheduleAsync(
                        "player.audio-alignment",
                        BackgroundWorkPriority.PlaybackCritical,
                        BackgroundResource.Cpu,
                        async token =>
                        {
                            using IDisposable audioSuspension = media.SuspendAudioForSynchronization();
                            await Task.Delay(TimeSpan.FromMilliseconds(150), token).ConfigureAwait(false);
                            return await _subtitleAlignmentService.AnalyzeAudioAsync(
                                input, audioId, subtitleId, currentRelativeOffset, token).ConfigureAwait(false);
                        },
                        cancellationToken: cancellation.Token);

                    // Turns a cancellation requested while the scheduler was finishing into the
                    // Cancelled message, even if a result came back.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (estimate is null || !IsCurrentMedia())
                    {
                        return;
                    }

                    // Drift times Duration is the error built up across the whole input, which one
                    // constant delay cannot absorb. For example, drift 0.0001 over Duration
                    // 6,000,000 gives 600, so it is rejected as drift.
                    if (Math.Abs(estimate.Drift) * input.Duration > 480)
                    {
                        message = LocalizationService.GetKey("Playback.AudioAlignment.Drift");
                        return;
                    }

                    if (estimate.AlreadyAligned)
                    {
                        message = LocalizationService.GetKey("Playback.AudioAlignment.Already");
                        return;
                    }

                    // Takes the offset at the midpoint of the input so the drift error is split
                    // between both ends. For example, offset 400, drift 0.0001 and Duration
                    // 2,000,000 give 400 + 100 = 500; with a subtitle delay of 300 the new audio
                    // delay is 300 − 500 = −200.
                    double midReferenceOffset = estimate.OffsetMilliseconds + estimate.Drift * input.Duration / 2;
                    long updatedDelay = (long)Math.Round(referenceDelay - midReferenceOffset);
                    // A delay whose magnitude is above 5 s is rejected, and
                    // nothing has been applied yet.
                    if (Math.Abs(updatedDelay) > 5000)
                    {
                        message = LocalizationService.GetKey("Playback.AudioAlignment.OutOfRange");
                        return;
                    }

                    // Only the audio delay changes. If the player rejects it, the original delays
                    // are sent back so the player matches the fields, which have not been touched
                    // yet.
                    if (!_mediaPlayer.SetTrackSynchronization(_videoSyncMilliseconds, updatedDelay, _subtitleSyncMilliseconds))
                    {
                        _mediaPlayer.SetTrackSynchronization(_videoSyncMilliseconds, originalDelay, _subtitleSyncMilliseconds);
                        message = LocalizationService.GetKey("Playback.AudioAlignment.Failed");
                        return;
                    }

                    // Saves the pre-analysis delay so a restore can undo the change. The field is
                    // updated only after the player has accepted the new delay.
                    _audioAlignmentPreview = new AudioAlignmentPreview(media, originalDelay);
                    _audioSyncMilliseconds = updatedDelay;
                    dialog.SetSynchronization(new TrackSynchronization(
                        _videoSyncMilliseconds, _audioSyncMilliseconds, _subtitleSyncMilliseconds));
                    message = LocalizationService.FormatKey(
                        "Playback.AudioAlignment.Preview",
                        updatedDelay);
                }
                catch (OperationCanceledException)
                {
                    // Covers both a token cancellation inside the scheduled work and the explicit
                    // check after it.
                    message = LocalizationService.GetKey("Playback.AudioAlignment.Cancelled");
                }
                catch (Exception exception) when (
                    exception is IOException
                        or InvalidDataException
                        or UnauthorizedAccessException
                        or DecoderFallbackException
                        or System.ComponentModel.Win32Exception
                        or DllNotFoundException
                        or BadImageFormatException
                        or TypeInitializationException
                        or RegexMatchTimeoutException)
                {
                    // Only these exception types are turned into a user message. The trace records
                    // only the exception type name.
                    UiPerformanceTrace.Event("AUDIO_AUTO_ALIGN_FAILED", "kind=" + exception.GetType().Name);
                    // Only a FileNotFoundException whose message is exactly "FFmpeg" picks the
                    // FFmpeg-missing text; every other listed failure gets the generic one.
                    message = exception is FileNotFoundException { Message: "FFmpeg" }
                        ? LocalizationService.GetKey("Playback.SubtitleAlignment.FfmpegMissing")
                        : LocalizationService.GetKey("Playback.AudioAlignment.Failed");
                }
                finally
                {
                    // The reference check keeps this finally from clearing a cancellation source
                    // that belongs to a different run.
                    if (ReferenceEquals(_audioAlignmentCancellation, cancellation))
                    {
                        _audioAlignmentCancellation = null;
                    }

                    // The second argument tells the dialog whether a preview is now waiting to be
                    // kept or restored.
                    if (dialog.IsVisible && ReferenceEquals(_trackSyncDialog, dialog))
                    {
                        dialog.SetAudioAlignmentState(false, _audioAlignmentPreview is not null, message);
                    }
                }
            }
            finally
            {
                // Disposed only after the field no longer points at it.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Commits the previewed delay. Dropping the preview means a later clear will not revert
        /// it, and the preferences are saved with the current audio delay. Nothing happens if the
        /// preview belongs to other media.
        /// </summary>
        private void KeepAudioAlignment(TrackSyncDialog dialog)
        {
            AudioAlignmentPreview? preview = _audioAlignmentPreview;
            if (preview is null || !ReferenceEquals(preview.Media, _currentMedia))
            {
                return;
            }

            _audioAlignmentPreview = null;
            SaveCurrentMediaPlaybackPreferences();
            dialog.SetAudioAlignmentState(
                false,
                false,
                LocalizationService.GetKey("Playback.AudioAlignment.Kept"));
        }

        /// <summary>
        /// Reverts through ClearAudioAlignment, then shows the Restored message, whether or not a
        /// preview existed.
        /// </summary>
        private void RestoreAudioAlignment(TrackSyncDialog dialog)
        {
            ClearAudioAlignment(restore: true);
            dialog.SetAudioAlignmentState(
                false,
                false,
                LocalizationService.GetKey("Playback.AudioAlignment.Restored"));
        }

        /// <summary>
        /// With restore false, the preview is dropped and the previewed delay stays active. With
        /// restore true, the original delay is written back only if the preview's media is still
        /// current and the player still has the same location loaded.
        /// </summary>
        private void ClearAudioAlignment(bool restore)
        {
            // Any preview invalidates an in-flight analysis: its estimate was
            // measured against the audio delay this method is about to restore.
            _audioAlignmentCancellation?.Cancel();
            AudioAlignmentPreview? preview = _audioAlignmentPreview;
            if (preview is null)
            {
                return;
            }

            _audioAlignmentPreview = null;
            if (restore
                && ReferenceEquals(preview.Media, _currentMedia)
                && MediaLocationsMatch(preview.Media.Location, _mediaPlayer.LoadedLocation))
            {
                _audioSyncMilliseconds = preview.OriginalDelay;
                _mediaPlayer.SetTrackSynchronization(
                    _videoSyncMilliseconds, _audioSyncMilliseconds, _subtitleSyncMilliseconds);
            }

            // Only a visible dialog is refreshed with the resulting delays and the Ready state.
            TrackSyncDialog? dialog = _trackSyncDialog;
            if (dialog is { IsVisible: true })
            {
                dialog.SetSynchronization(new TrackSynchronization(
                    _videoSyncMilliseconds, _audioSyncMilliseconds, _subtitleSyncMilliseconds));
                dialog.SetAudioAlignmentState(
                    false, false, LocalizationService.GetKey("Playback.AudioAlignment.Ready"));
            }
        }
        /// <summary>
        /// Both the system endpoint monitor and the player's device list feed
        /// AudioEndpoints_OnChanged. The returned task is the monitor's start, seeded with the
        /// selected device.
        /// </summary>
        private Task StartAudioEndpointMonitoring()
        {
            _audioEndpointMonitor.Changed += AudioEndpoints_OnChanged;
            _mediaPlayer.AudioDevicesChanged += AudioDevices_OnChanged;
            return _audioEndpointMonitor.Start(_selectedAudioDevice);
        }
        /// <summary>
        /// Converts the player's device-list event into the shared handler with a fixed reason
        /// string.
        /// </summary>
        private void AudioDevices_OnChanged(object? sender, EventArgs args) => AudioEndpoints_OnChanged("mpv-device-list");
        /// <summary>
        /// Can be raised off the UI thread. The revision is bumped right away, and the recovery
        /// check is marshalled to the dispatcher at Background priority.
        /// </summary>
        private void AudioEndpoints_OnChanged(string reason)
        {
            if (_isClosing || Dispatcher.HasShutdownStarted) return;
            // A new revision differs from `_audioValidatedRevision`, so the next queue call cannot
            // skip validation on the strength of an older result.
            Interlocked.Increment(ref _audioHealthRevision);
            Dispatcher.BeginInvoke(() =>
            {
                if (_isClosing) return;
                UiPerformanceTrace.Event("AUDIO_ENDPOINT_CHANGED", reason);
                CheckAudioRecovery();
            }, DispatcherPriority.Background);
        }
        /// <summary>
        /// Starts at most one validation at a time, and only while matching media is loaded, audio
        /// is expected, and the player is playing, paused or buffering.
        /// </summary>
        private void QueueAudioOutputValidation()
        {
            if (_isClosing || _currentMedia is null || _audioRecoveryInProgress || !_mediaPlayer.IsInitialized
                || !_mediaPlayer.AudioExpectedForCurrentMedia
                || _mediaPlayer.State is not (PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Buffering)
                || !MediaLocationsMatch(_currentMedia.Location, _mediaPlayer.LoadedLocation)) return;
            long revision = Interlocked.Read(ref _audioHealthRevision);
            string location = _currentMedia.Location;
            if (string.Equals(_audioRecoveryMediaLocation, location, StringComparison.Ordinal) && revision == _audioValidatedRevision)
            {
                long elapsed = Environment.TickCount64 - _lastAudioOutputValidationTick;
                // With the same location and revision, the check is skipped in three cases. It is
                // skipped if the output was ready less than 5 s ago, or after 6 failed attempts
                // until 60 s have passed. Under 6 attempts it is skipped until the backoff tick.
                // For example, with 3 attempts and a failure 4 s ago, the 10 s backoff is still
                // running, so it returns.
                if (_mediaPlayer.HasActiveAudioOutput && _audioWindowsOutputReady && elapsed < 5000
                    || _audioRecoveryAttempts >= 6 && elapsed < 60000
                    || _audioRecoveryAttempts < 6 && Environment.TickCount64 < _audioRecoveryNextAttemptTick)
                    return;
            }
            // Setting the flag before starting makes calls during validation return at the first
            // guard.
            _audioRecoveryMediaLocation = location;
            _audioRecoveryInProgress = true;
            // The playback generation goes along so a result from an earlier playback session can
            // be detected and ignored.
            _ = ValidateAndRecoverAudioAsync(location, _mediaPlayer.AudioPlaybackGeneration, revision);
        }
        /// <summary>
        /// Reopens the audio output, then reads the output, format and device properties. It
        /// combines them with a Windows endpoint snapshot to decide readiness. The result updates
        /// the backoff state only if the same media and generation are still playing.
        /// </summary>
        private async Task ValidateAndRecoverAudioAsync(string location, long generation, long revision)
        {
            try
            {
                bool ready = await _backgroundTaskScheduler.ScheduleAsync(
                    "player.audio-recovery",
                    BackgroundWorkPriority.PlaybackCritical,
                    BackgroundResource.Playback,
                    async _ =>
                    {
                        // An output that is missing or on the wrong device is reopened first, so
                        // the properties read next describe the new output.
                        await _mediaPlayer.ReinitializeAudioOutputAsync();
                        // These property reads follow the reinitialization, so they describe the
                        // reopened output.
                        string output = await _mediaPlayer.GetStringPropertyAsync("current-ao");
                        string packet = await _mediaPlayer.GetStringPropertyAsync("audio-out-params");
                        string device = await _mediaPlayer.GetStringPropertyAsync("audio-device");
                        WindowsAudioSnapshot windows = await _audioOutputHealth.GetSnapshotAsync();
                        AudioOutputHealth health = AudioOutputHealth.Evaluate(_mediaPlayer.AudioExpectedForCurrentMedia,
                            _mediaPlayer.AudioTrackCount, _selectedAudioDevice, output, packet, device, windows.Driver);
                        // The reason text is thrown away here; only the yes/no result is kept.
                        return AudioOutputIsReady(health, windows, out var _);
                    },
                    "player.audio-recovery",
                    _audioRecoveryCancellation.Token);
                // A result for media that has since changed is dropped. The in-progress flag is
                // still cleared in the finally block.
                if (!_isClosing && MediaLocationsMatch(location, _currentMedia?.Location)
                    && generation == _mediaPlayer.AudioPlaybackGeneration)
                {
                    // Recording the revision and tick lets QueueAudioOutputValidation skip repeat
                    // checks until the revision changes or the time windows run out.
                    _audioValidatedRevision = revision; _audioWindowsOutputReady = ready;
                    _lastAudioOutputValidationTick = Environment.TickCount64;
                    if (!ready)
                    {
                        // A not-ready result counts as a failed attempt with the same 10 s wait.
                        _audioRecoveryNextAttemptTick = Environment.TickCount64 + 10000;
                        // The count is capped at 6, which is the threshold for both the warning
                        // and the 60 s retry window.
                        _audioRecoveryAttempts = Math.Min(6, _audioRecoveryAttempts + 1);
                    }
                    if (ready)
                    {
                        UpdateTrackIndicators();
                    }
                    else if (_audioRecoveryAttempts >= 6 && !_audioRecoveryWarningShown
                        && _mediaPlayer.AudioExpectedForCurrentMedia)
                    {
                        // The flag is set before the toast, so the warning appears at most once
                        // while the flag stays set.
                        _audioRecoveryWarningShown = true;
                        ShowToast("Sortie audio indisponible — vérifiez le périphérique audio. Quabenor réessaiera lorsqu’il sera disponible.");
                    }
                }
            }
            catch (OperationCanceledException) when (_audioRecoveryCancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // Cancellation from `_audioRecoveryCancellation` was already swallowed silently.
                // Any other failure, including other cancellations, counts as a failed attempt
                // with the 10 s backoff.
                UiPerformanceTrace.Event("AUDIO_OUTPUT_VALIDATION_FAILED",
                    $"HRESULT=0x{exception.HResult:X8} {exception.GetType().Name}: {exception.Message}");
                _audioRecoveryNextAttemptTick = Environment.TickCount64 + 10000;
                _audioRecoveryAttempts = Math.Min(6, _audioRecoveryAttempts + 1); _audioValidatedRevision = revision;
                _audioWindowsOutputReady = false; _lastAudioOutputValidationTick = Environment.TickCount64;
            }
            finally
            {
                // Always cleared, so QueueAudioOutputValidation can start the next attempt.
                _audioRecoveryInProgress = false;
            }
        }
        /// <summary>
        /// Runs the checks in order, and the first failure sets the reason and returns false. An
        /// endpoint State of 1 is treated as active, and a configured endpoint in any other state
        /// fails.
        /// </summary>
        private bool AudioOutputIsReady(AudioOutputHealth health, WindowsAudioSnapshot windows, out string reason)
        {
            reason = "ready";
            if (!health.Ready) { reason = "no selected audio/real AO/output format"; return false; }
            if (windows.Error is not null) { reason = "Windows endpoint enumeration failed: " + windows.Error; return false; }
            WindowsAudioEndpoint? configured = windows.Selected(health.Device);
            if (configured is { State: not 1 }) { reason = "configured endpoint not active"; return false; }
            // For "auto" and device ids starting with "wasapi/{", the endpoint must appear in the
            // snapshot. Other device strings pass this step even when no endpoint matches.
            if (health.Device == "auto" || health.Device.StartsWith("wasapi/{", StringComparison.OrdinalIgnoreCase))
            {
                if (configured is null) { reason = "configured/default endpoint not published"; return false; }
            }
            if (!windows.Endpoints.Any(endpoint => endpoint.State == 1)) { reason = "no active Windows render endpoint"; return false; }
            // In shared-mode WASAPI, a checked session count above zero is required. It is checked
            // on the configured endpoint, or on any endpoint when none matched.
            if (!_mediaPlayer.AudioExclusive && health.Driver == "wasapi"
                && !(configured is not null ? [configured] : windows.Endpoints).Any(endpoint => endpoint.SessionsChecked && endpoint.Sessions > 0))
            {
                reason = "no live Windows audio session for this Quabenor process";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Cancels recovery first, so an in-flight validation ends in the silent cancellation path.
        /// With background true, disposing the monitor runs on the thread pool instead of blocking
        /// the caller.
        /// </summary>
        private void StopAudioEndpointMonitoring(bool background = false)
        {
            _audioRecoveryCancellation.Cancel();
            // Before the content exists (a close from the startup screen) there is no player yet.
            if (_mediaPlayer is not null) _mediaPlayer.AudioDevicesChanged -= AudioDevices_OnChanged;
            _audioEndpointMonitor.Changed -= AudioEndpoints_OnChanged;
            if (background) Task.Run(_audioEndpointMonitor.Dispose);
            else _audioEndpointMonitor.Dispose();
        }
        /// <summary>
        /// Returns true for any line with the "TASKS\t" prefix, even when the JSON is invalid or
        /// this task's id is missing. False means the line is not a task snapshot. The slice skips
        /// the six prefix characters.
        /// </summary>
        private static bool TryImportSynchronizationTasks(BackgroundTaskScheduler.OperationHandle task, string line)
        {
            if (!line.StartsWith("TASKS\t", StringComparison.Ordinal)) return false;
            try
            {
                BackgroundTaskView? root = System.Text.Json.JsonSerializer.Deserialize<BackgroundTaskView[]>(line[6..])?
                    .FirstOrDefault(item => item.Id == task.Id);
                if (root is not null) task.ImportChildren(root.Children, root.WarningCount);
            }
            catch (System.Text.Json.JsonException exception)
            {
                UiPerformanceTrace.Event("BACKGROUND_TASK_SNAPSHOT_INVALID", exception.Message);
            }
            return true;
        }
        /// <summary>
        /// A binding is created only when both the selection toggle and the three-dots button are
        /// present. The binding gets the same list instance that is returned.
        /// </summary>
        private List<Button> RegisterCardQuickActions(
            FrameworkElement host,
            Button[] buttons)
        {
            List<Button> allActions = buttons.ToList();
            Button? primaryAction = buttons.FirstOrDefault(button => button.Uid is "LibrarySelectionToggle" or "LibraryPlaylistSelectionToggle");
            Button? moreAction = buttons.FirstOrDefault(button => button.Uid == "LibraryThreeDotsOverlay");
            if (primaryAction is not null && moreAction is not null)
            {
                _ = new CardQuickActionBinding(this, host, primaryAction, moreAction, buttons, allActions);
            }

            return allActions;
        }

        /// <summary>
        /// Iterates over a copy so the realized bindings collection can change during Apply without
        /// breaking the loop.
        /// </summary>
        private void ApplyCardQuickActionSettings()
        {
            foreach (CardQuickActionBinding binding in _loadedCardQuickActions.ToArray())
            {
                binding.Apply();
            }

            UiPerformanceTrace.Event(
                "CARD_QUICK_ACTION_SETTINGS_APPLIED",
                $"actions={string.Join(',', _cardQuickActions.Actions)} realized={_loadedCardQuickActions.Count}");
        }

        /// <summary>
        /// Collects refresh requests and applies them in a single Background dispatcher pass. A
        /// null or blank path means refresh everything. Requests keep accumulating while the
        /// library home is hidden, and they are flushed by the next call made while it is visible.
        /// </summary>
        private void QueueCardQuickActionRefresh(string? path = null)
        {
            if (_isClosing || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                // Calls from other threads are re-posted, so the pending set and flags are only
                // changed on the UI thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () => QueueCardQuickActionRefresh(path));
                return;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                _quickActionRefreshAll = true;
            }
            else
            {
                _pendingQuickActionPaths.Add(path);
            }

            if (!_isLibraryHomeVisible || _quickActionRefreshQueued)
            {
                return;
            }

            _quickActionRefreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Clearing the flag first lets requests made during this pass schedule another
                // pass. If the home is hidden now, the pending paths are kept.
                _quickActionRefreshQueued = false;
                if (!_isLibraryHomeVisible)
                {
                    return;
                }

                string[] paths = _pendingQuickActionPaths.ToArray();
                _pendingQuickActionPaths.Clear();
                bool refreshAll = _quickActionRefreshAll;
                _quickActionRefreshAll = false;
                if (_isClosing)
                {
                    return;
                }

                foreach (CardQuickActionBinding binding in _loadedCardQuickActions.ToArray())
                {
                    // A binding refreshes if everything was requested or any pending path is one
                    // it depends on.
                    if (refreshAll || paths.Any(binding.DependsOn))
                    {
                        binding.Refresh();
                    }
                }
            });
        }

        private void RefreshQuickActionWatchPresentation(string path, MediaLibraryData? library)
        {
            UiPerformanceTrace.Measure(
                "QUICK_ACTION_WATCH_PRESENTATION",
                $"path={IOPath.GetFileName(path)}",
                () =>
                {
                    // A watch mutation can move a resume position enough to change home-section
                    // membership/order. Recompute affected visible rows once, immediately after
                    // the durable state transaction, instead of waiting for pointer exit/idle.
                    // One transaction may update many sibling versions.
                    MovieWorkData? work = _mediaRepository.GetMovieWork(path);
                    // The targets are every version of the movie work when one exists, otherwise
                    // the resolved watched targets for the path.
                    IReadOnlyList<string> targets = work is not null
                        ? work.Versions.Select(version => version.Path).ToArray()
                        : ResolveLibraryWatchedTargetPaths(path, library);
                    foreach (string target in targets)
                    {
                        _smartPlaylistService.InvalidateMedia(
                            target, "WatchState", _mediaLibraries, _customPlaylists);
                        QueueCardQuickActionRefresh(target);
                    }

                    if (_selectedMediaLibrary is not null)
                    {
                        bool isSeries = IsSeriesLibrary(library?.Type) || IsSeriesMedia(
                            _libraryMetadataByFile.GetValueOrDefault(path), library);
                        // Series watch changes are folder-scoped: a season can end while the
                        // containing library remains In Progress.
                        string? affectedSeriesGroup = isSeries
                            ? GetSeriesFolderGroupKey(path, library) : null;
                        // Re-renders the matching files and, for series, every file in the same
                        // folder group. This keeps season rows correct without rebuilding the
                        // whole library view.
                        string[] affectedPaths = _libraryAllFiles
                            .Where(candidate => targets.Contains(candidate, StringComparer.OrdinalIgnoreCase)
                                || (affectedSeriesGroup is not null
                                    && string.Equals(
                                        GetSeriesFolderGroupKey(candidate, _selectedMediaLibrary),
                                        affectedSeriesGroup,
                                        StringComparison.OrdinalIgnoreCase)))
                            .ToArray();
                        if (affectedPaths.Length > 0)
                        {
                            RenderFilteredLibraryItems(affectedPaths, preserveScrollPosition: true);
                        }
                    }

                    // Season cards are rebuilt only while the details panel is shown.
                    if (LibraryMediaDetailsPanel?.Visibility == Visibility.Visible)
                    {
                        BuildLibrarySeriesSeasonCards();
                    }

                    if (_selectedCustomPlaylist is not null)
                    {
                        RefreshCustomPlaylistMediaCards(targets);
                    }

                    // Home sections get a non-forced refresh after the targeted updates.
                    QueueLibraryHomeSectionsRefresh(force: false, "quick_action_watch");
                });
        }

        /// <summary>
        /// Returns the buttons that sit directly on the surface first, then those inside the
        /// quick-action toolbar grid; it searches one level only.
        /// </summary>
        private static IEnumerable<Button> GetCardOverlayButtons(Grid surface)
        {
            IEnumerable<Button> fixedButtons = surface.Children.OfType<Button>();
            IEnumerable<Button> expandedButtons = surface.Children
                .OfType<Grid>()
                .Where(grid => grid.Uid == "CardQuickActionToolbar")
                .SelectMany(grid => grid.Children.OfType<Button>());
            return fixedButtons.Concat(expandedButtons);
        }

        /// <summary>
        /// Reuses existing cards keyed by source path (or path) and recreates any whose path
        /// equals, contains or lies under a changed path. Elements without a media entry tag are
        /// removed as stale. Cards are then reordered in place by moving them: wanted [B, A] with
        /// children [A, B] moves B to index 0, and A then already matches index 1.
        /// </summary>
        private void ReconcileQuickActionPlaylistMedia(
            Panel target,
            IReadOnlyList<CustomPlaylistMediaData> items,
            IReadOnlyCollection<string> changedPaths,
            bool isList)
        {
            Dictionary<string, FrameworkElement> elementsByPath = target.Children
                .OfType<FrameworkElement>()
                .Where(element => element.Tag is LibraryHomeMediaEntry)
                .GroupBy(element => ((LibraryHomeMediaEntry)element.Tag!).SourcePath
                    ?? ((LibraryHomeMediaEntry)element.Tag!).Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            List<FrameworkElement> wanted = new();
            foreach (CustomPlaylistMediaData item in items)
            {
                bool changed = changedPaths.Any(path =>
                    CardQuickActionBinding.SameOrChild(item.Path, path)
                    || CardQuickActionBinding.SameOrChild(path, item.Path));
                wanted.Add(!changed && elementsByPath.TryGetValue(item.Path, out FrameworkElement? existing)
                    ? existing
                    : CreateCustomPlaylistMediaCard(item.Path, isList, items.Count));
            }

            HashSet<FrameworkElement> wantedSet = wanted.ToHashSet();
            foreach (FrameworkElement stale in target.Children.OfType<FrameworkElement>().Where(element => !wantedSet.Contains(element)).ToArray())
            {
                target.Children.Remove(stale);
            }

            for (int index = 0; index < wanted.Count; index++)
            {
                FrameworkElement element = wanted[index];
                if (index >= target.Children.Count || !ReferenceEquals(target.Children[index], element))
                {
                    target.Children.Remove(element);
                    target.Children.Insert(index, element);
                }
            }

            UpdateLibrarySelectionPresentation();
        }

        /// <summary>
        /// Rebuilds in place each playlist card whose id is in the set, in all three playlist
        /// panels; the list panel gets list cards. Library rows keyed by each playlist's embedded
        /// key are re-rendered only while library items are shown, and not playlists or details.
        /// </summary>
        private void RefreshQuickActionPlaylistCards(IReadOnlyList<CustomPlaylistData> playlists)
        {
            HashSet<string> ids = playlists.Select(playlist => playlist.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (Panel? target in new Panel?[] { LibraryPlaylistsCardsPanel, LibraryPlaylistsRowCardsPanel, LibraryPlaylistsListCardsPanel })
            {
                if (target is null)
                {
                    continue;
                }

                for (int index = 0; index < target.Children.Count; index++)
                {
                    if (target.Children[index] is FrameworkElement element && element.Tag is CustomPlaylistData data && ids.Contains(data.Id))
                    {
                        target.Children.RemoveAt(index);
                        target.Children.Insert(index, target == LibraryPlaylistsListCardsPanel
                            ? CreateCustomPlaylistListCard(data)
                            : CreateCustomPlaylistCard(data));
                    }
                }
            }

            RefreshAssociatedLibraryPlaylists();
            if (_selectedMediaLibrary is not null
                && !_isLibraryPlaylistsVisible
                && LibraryMediaDetailsPanel?.Visibility != Visibility.Visible)
            {
                RenderFilteredLibraryItems(playlists.Select(GetEmbeddedPlaylistKey).ToArray(), preserveScrollPosition: true);
            }

            QueueLibraryHomeSectionsRefresh(false, "quick_action_playlist");
        }
    }
}
