/*
 * Switches a monitor's refresh rate to match the frame rate of the media being played, and puts
 * the earlier mode back after playback or after a crash. Player events (BeginMedia, ReportCadence,
 * SetFullscreen, CadenceUnavailable, EndSession) update shared session fields under _gate and
 * cancel any pending request. Display work (ApplyCore, RestoreCore) runs one operation at a time
 * on a task chain built by Enqueue, after a delay taken from the settings. Before each change, a
 * recovery record holding the original, expected and last applied modes is written to disk, so
 * RecoverAsync can restore the original mode at the next start. Restores and new changes are
 * refused when the live screen matches neither the expected nor the last applied mode, so a mode
 * chosen elsewhere is kept.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Playback;

namespace FusePlayer.Services;

internal sealed class DisplayRefreshService
{
    /// <summary>
    /// Guards the session fields, _settings, _request and the _tail chain; it is held only briefly
    /// and never around display calls or file writes.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The last queued operation; each new one awaits it, so display reads, mode changes and record
    /// writes never overlap.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    /// <summary>
    /// Every scheduled apply or restore captures this token; CancelRequest swaps in a new source,
    /// so work queued before the latest event skips itself.
    /// </summary>
    private CancellationTokenSource _request = new();
    /// <summary>
    /// IncludeFields makes public fields of the display types part of the JSON, not only their
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, IncludeFields = true };
    private DisplayRefreshSettings _settings = new();
    /// <summary>
    /// _active is true between BeginMedia and EndSession; _closing is set once by ShutdownAsync and
    /// turns later player events into no-ops.
    /// </summary>
    private bool _active, _fullscreen, _closing;
    private string? _media;
    private string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Pins the monitor found by the first successful selection of a session, so later applies keep
    /// targeting it; cleared at session end and when Configure restores.
    /// </summary>
    private string? _displayId;
    private nint _window;
    private double _fps;
    /// <summary>
    /// Mirrors the record file; together with _recoveryBlocked it is read and written only inside
    /// queued operations, which run one at a time, so neither needs the lock.
    /// </summary>
    private RecoveryState? _recovery;
    private bool _recoveryBlocked;
    /// <summary>
    /// Volatile because it is written on the queue and read by UI code through RecoveryNotice; null
    /// means there is nothing to report.
    /// </summary>
    private volatile string? _recoveryNotice;
    internal static DisplayRefreshService Shared { get; } = new();
    internal string? RecoveryNotice => _recoveryNotice;
    /// <summary>
    /// Original is the mode to return to, Expected the mode the process was switching to when the
    /// record was saved, LastApplied the mode the last confirmed change reported.
    /// </summary>
    private sealed class RecoveryState
    {
        public int Version { get; set; } = 1;
        public string SessionId { get; set; } = string.Empty;
        public bool Active { get; set; } = true;
        public int ProcessId { get; set; }
        public DateTime SavedUtc { get; set; }
        public WindowsDisplayRefresh.Display? Original { get; set; }
        public WindowsDisplayRefresh.Display? Expected { get; set; }
        public WindowsDisplayRefresh.Display? LastApplied { get; set; }
    }
    private static string RecoveryPath => Path.Combine(StorageRootService.ConfigRoot, "display-refresh-recovery.json");

    /// <summary>
    /// Meant to run at start; a missing file means the previous run left nothing to undo.
    /// </summary>
    internal Task RecoverAsync() => Enqueue(() =>
    {
        if (!File.Exists(RecoveryPath))
            return;
        RecoveryState? state;
        try
        {
            state = JsonSerializer.Deserialize<RecoveryState>(File.ReadAllText(RecoveryPath), JsonOptions);
        }
        catch (Exception ex)
        {
            // An unreadable file is not proof that the original mode is free; keep it.
            _recoveryBlocked = true;
            _recoveryNotice = "L’état de récupération de l’écran est illisible. Il est conservé; les changements automatiques sont suspendus.";
            Log("DISPLAY_REFRESH_CRASH_RECOVERY", "Unreadable record retained; no display change: " + ex.Message);
            return;
        }
        // A record failing any check stays on disk and blocks changes instead of a guessed
        // restore; for example, an original rate of 0 Hz or 1200 Hz is rejected.
        if (state is not { Version: 1, Active: true, Original: not null, Expected: not null } ||
            string.IsNullOrWhiteSpace(state.SessionId) || state.Original.Refresh.Hz <= 0 ||
            state.Original.Refresh.Hz > 1000 || string.IsNullOrWhiteSpace(state.Original.Id))
        {
            _recoveryBlocked = true;
            _recoveryNotice = "L’état de récupération de l’écran est invalide. Il est conservé sans modifier Windows.";
            Log("DISPLAY_REFRESH_CRASH_RECOVERY", "Invalid recovery record retained; no display change.");
            return;
        }
        _recovery = state; _recoveryBlocked = false;
        Log("DISPLAY_REFRESH_CRASH_RECOVERY", $"session={state.SessionId} saved={state.SavedUtc:O}");
        // Restores only if the screen still shows the expected or last applied mode; otherwise the
        // record stays and ApplyCore refuses new changes while it remains.
        RestoreCore("interrupted_session", checkCurrent: true);
    });

    internal void Configure(DisplayRefreshSettings settings)
    {
        lock (_gate)
        {
            var previous = _settings;
            _settings = settings.ValidatedCopy();
            // A new target or screen id means the mode applied so far may belong to a monitor that
            // is no longer chosen.
            var targetChanged = previous.Target != _settings.Target || previous.DisplayId != _settings.DisplayId;
            CancelRequest();
            if (_settings.Mode == DisplayRefreshMode.Disabled || targetChanged ||
                (_settings.Mode == DisplayRefreshMode.FullscreenOnly && !_fullscreen))
            {
                // This restore holds no token, so later events cannot cancel it; anything
                // ScheduleCore queues lands behind it, so a new rate is picked only after the
                // restore.
                _ = Enqueue(() => RestoreCore("settings_changed", true));
                _displayId = null;
            }
            ScheduleCore();
        }
    }

    internal Task RetryRecoveryAsync() => Enqueue(() =>
    {
        // While media is active the retry is refused with a notice, so a restore cannot undo the
        // rate chosen for the playing media.
        lock (_gate) if (_active) { _recoveryNotice = "Fermez le média avant de réessayer la récupération de l’écran."; return; }
        RestoreCore("user_recovery_retry", true);
    });

    internal void BeginMedia(string media, nint window, bool fullscreen)
    {
        lock (_gate)
        {
            if (_closing)
                return;
            CancelRequest();
            // Resetting fps to 0 keeps ScheduleCore idle until ReportCadence supplies a rate; the
            // cancel above drops pending work for the previous media.
            _media = media; _window = window; _fullscreen = fullscreen; _active = true; _fps = 0;
        }
    }

    internal void ReportCadence(string media, double fps, string source)
    {
        lock (_gate)
        {
            // Drops events for another media path, rates outside 10–240 fps and changes under
            // 0.005 fps; for example 23.976 followed by 23.978 is ignored, while 23.976 followed
            // by 24 reschedules.
            if (_closing || !_active || !string.Equals(_media, media, StringComparison.OrdinalIgnoreCase) ||
                !double.IsFinite(fps) || fps < 10d || fps > 240d || (_fps > 0 && Math.Abs(_fps - fps) < 0.005))
                return;
            _fps = fps;
            Log("DISPLAY_REFRESH_DETECTED_FPS", $"session={_sessionId} fps={fps:0.######} source={source}");
            CancelRequest();
            ScheduleCore();
        }
    }

    /// <summary>
    /// The media's frame rate as the player gives it (readProperty reads one of its properties
    /// as text): the container's rate, else the rate measured on decoded frames. With neither, or
    /// when the player cannot be read, the cadence is unavailable.
    /// </summary>
    internal async Task ReportPlayerCadenceAsync(string media, Func<string, Task<string>> readProperty)
    {
        try
        {
            // The container's rate wins; the measured rate is read only if the first is
            // unparseable or not positive. Invariant culture keeps the decimal point independent
            // of the UI language.
            foreach (var property in new[] { "container-fps", "estimated-vf-fps" })
            {
                if (double.TryParse(await readProperty(property).ConfigureAwait(false), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var fps) && fps > 0)
                {
                    ReportCadence(media, fps, property);
                    return;
                }
            }
            CadenceUnavailable(media, "no_frame_rate");
        }
        catch (Exception ex) when (ex is MpvException or ObjectDisposedException)
        {
            // Only player errors and a disposed player count as unavailable cadence; any other
            // exception reaches the caller.
            CadenceUnavailable(media, ex.Message);
        }
    }

    internal void SetFullscreen(bool fullscreen, nint window)
    {
        lock (_gate)
        {
            if (_closing)
                return;
            _window = window;
            _fullscreen = fullscreen;
            CancelRequest();
            if (_settings.Mode == DisplayRefreshMode.FullscreenOnly && !fullscreen)
            {
                // Taken after CancelRequest, so going back to fullscreen before this restore runs
                // cancels it.
                var token = _request.Token;
                _ = Enqueue(() => { if (!token.IsCancellationRequested) RestoreCore("fullscreen_exit", true); });
            }
            else
                ScheduleCore();
        }
    }

    internal void CadenceUnavailable(string media, string reason)
    {
        lock (_gate)
        {
            if (_closing || !_active || !string.Equals(_media, media, StringComparison.OrdinalIgnoreCase))
                return;
            // Stale failures must not restore or switch after a newer sample.
            CancelRequest();
            // Zeroing fps stops ScheduleCore from reapplying the old rate until a new sample
            // arrives.
            _fps = 0;
            var token = _request.Token;
            _ = Enqueue(() => { if (!token.IsCancellationRequested) RestoreCore("cadence_unavailable: " + reason, true); });
        }
    }

    internal void EndSession(string reason, bool abnormal = false)
    {
        lock (_gate)
        {
            CancelRequest();
            _active = false; _fps = 0; _media = null;
            var token = _request.Token;
            // Decided now from the settings in force, because the queued operation may run after
            // Configure has replaced them.
            var restore = abnormal || _settings.RestoreAfterPlayback ||
                          _settings.Mode == DisplayRefreshMode.FullscreenOnly;
            _ = Enqueue(() =>
            {
                if (token.IsCancellationRequested)
                    return;
                if (restore) RestoreCore(reason, true);
                else if (_recovery != null) ClearRecovery("restore_disabled_normal_end", restored: false);
                // Reset on the queue after the restore or clear, ready for the next BeginMedia.
                lock (_gate) { _displayId = null; _sessionId = Guid.NewGuid().ToString("N"); }
            });
        }
    }

    internal Task ShutdownAsync()
    {
        lock (_gate)
        {
            // A repeated call returns the current chain instead of ending the session again.
            if (_closing)
                return _tail;
            _closing = true;
            // Monitor locks are reentrant, so EndSession can take _gate again; the returned tail
            // includes its queued restore.
            EndSession("application_close");
            return _tail;
        }
    }

    private void CancelRequest()
    {
        // Tokens already captured keep reporting cancellation after their source is disposed; new
        // work reads the fresh source.
        _request.Cancel();
        _request.Dispose();
        _request = new();
    }

    /// <summary>
    /// Called with _gate held; settings, fps, window and token are copied so the delayed apply acts
    /// on the values of this moment.
    /// </summary>
    private void ScheduleCore()
    {
        if (_closing || !_active || _fps <= 0 || _settings.Mode == DisplayRefreshMode.Disabled ||
            (_settings.Mode == DisplayRefreshMode.FullscreenOnly && !_fullscreen))
            return;
        var settings = _settings.ValidatedCopy();
        var fps = _fps;
        var window = _window;
        var token = _request.Token;
        _ = DelayAndQueueAsync(settings, fps, window, token);
    }

    private async Task DelayAndQueueAsync(DisplayRefreshSettings settings, double fps, nint window,
        CancellationToken token)
    {
        try
        {
            // Cancellation during the wait raises OperationCanceledException, caught below, so
            // superseded requests vanish quietly; the token is checked again on the queue because
            // cancellation can arrive between the delay and the run.
            await Task.Delay(TimeSpan.FromSeconds(settings.DelaySeconds), token).ConfigureAwait(false);
            await Enqueue(() => { if (!token.IsCancellationRequested) ApplyCore(settings, fps, window, token); }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private Task Enqueue(Action operation)
    {
        lock (_gate)
        {
            var previous = _tail;
            // Task.Run keeps the operation off the caller's thread; operation exceptions are
            // logged here, so one failure does not stop later operations on the chain.
            _tail = Task.Run(async () =>
            {
                await previous.ConfigureAwait(false);
                try { operation(); }
                catch (Exception ex) { Log("DISPLAY_REFRESH_CHANGE_FAILED", ex.GetType().Name + ": " + ex.Message + "; playback continues"); }
            });
            return _tail;
        }
    }

    private void ApplyCore(DisplayRefreshSettings settings, double fps, nint window, CancellationToken token)
    {
        if (_recoveryBlocked)
        {
            Log("DISPLAY_REFRESH_CHANGE_FAILED", "Unresolved invalid recovery record; automatic changes suspended.");
            return;
        }
        var before = WindowsDisplayRefresh.Read();
        string? lockedId;
        lock (_gate) lockedId = _displayId;
        WindowsDisplayRefresh.Display? display;
        // A pinned monitor wins over the settings, so moving the window mid-session does not move
        // the change to another screen.
        if (lockedId != null)
            display = before.Displays.FirstOrDefault(d => d.Id.Equals(lockedId, StringComparison.OrdinalIgnoreCase));
        else
        {
            // The player's screen is looked up only for the default target, by matching the
            // window's GDI device name.
            var playerName = settings.Target == default ? WindowsDisplayRefresh.PlayerDisplayName(window) : null;
            display = before.Displays.FirstOrDefault(d => settings.Target switch
            {
                DisplayRefreshTarget.PrimaryScreen => d.Primary,
                DisplayRefreshTarget.SpecificScreen => d.Id.Equals(settings.DisplayId, StringComparison.OrdinalIgnoreCase),
                _ => playerName != null && d.GdiName.Equals(playerName, StringComparison.OrdinalIgnoreCase)
            });
        }
        if (display == null)
        {
            Log("DISPLAY_REFRESH_CHANGE_FAILED", "Selected monitor unavailable; no other monitor substituted.");
            return;
        }
        Log("DISPLAY_REFRESH_TARGET_SELECTED", $"screen={display.Name} id={display.Id} current={display.Refresh}");
        // An existing record, from this session or a crash, allows another change only on its own
        // monitor and only while that monitor still shows the expected or last applied mode.
        if (_recovery != null)
        {
            if (_recovery.Original?.Id != display.Id ||
                (!display.SameMode(_recovery.Expected) &&
                 (_recovery.LastApplied is not { } previous || !display.SameMode(previous))))
            {
                Log("DISPLAY_REFRESH_CHANGE_FAILED", "Unresolved recovery or externally changed screen; no new change.");
                return;
            }
        }
        var supported = WindowsDisplayRefresh.SupportedRates(display);
        var target = WindowsDisplayRefresh.SelectRate(fps, supported);
        if (target == null)
        {
            // The screen may still hold a rate chosen for an earlier frame rate, so the original
            // is put back.
            RestoreCore("no_supported_regular_rate", true);
            Log("DISPLAY_REFRESH_CHANGE_FAILED", $"No same-resolution compatible mode for fps={fps:0.######}.");
            return;
        }
        lock (_gate)
        {
            // Pinned only once a usable rate exists, and only the first time in a session.
            if (_displayId == null)
                _displayId = display.Id;
        }
        if (display.Refresh.Same(target.Value))
        {
            Log("DISPLAY_REFRESH_ALREADY_OPTIMAL", $"screen={display.Name} rate={display.Refresh}");
            return;
        }
        if (token.IsCancellationRequested)
            return;
        var previousRecovery = _recovery;
        var signal = display.Signal;
        signal.VSync = target.Value;
        // Original is carried over from an earlier record, so a 60 Hz screen switched to 24 and
        // then to 50 still restores to 60.
        _recovery = new()
        {
            SessionId = _sessionId, ProcessId = Environment.ProcessId, SavedUtc = DateTime.UtcNow,
            Original = previousRecovery?.Original ?? display,
            LastApplied = previousRecovery?.LastApplied,
            Expected = display with { Signal = signal }
        };
        // The record is written before Change, so a crash during the switch leaves it on disk; if
        // saving fails the screen is untouched, the in-memory record is reverted and the error
        // reaches Enqueue's log.
        try { SaveRecovery(); }
        catch { _recovery = previousRecovery; throw; }
        // Cancellation that arrived during the write needs only the record undone, since the
        // screen has not changed yet.
        if (token.IsCancellationRequested)
        {
            RestoreRecoveryRecord(previousRecovery);
            return;
        }
        Log("DISPLAY_REFRESH_CHANGE_REQUESTED", $"session={_sessionId} screen={display.Name} target={target.Value}");
        try
        {
            var after = WindowsDisplayRefresh.Change(before, display, target.Value);
            // Expected and LastApplied take the mode the system reports after the switch, which
            // may differ from the one requested.
            _recovery.LastApplied = after;
            _recovery.Expected = after;
            SaveRecovery();
            Log("DISPLAY_REFRESH_CHANGE_COMPLETE", $"screen={display.Name} rate={after.Refresh}");
        }
        catch (Exception ex)
        {
            Log("DISPLAY_REFRESH_CHANGE_FAILED", ex.Message);
            try
            {
                var current = WindowsDisplayRefresh.Read();
                var live = current.Displays.FirstOrDefault(d => d.Id.Equals(display.Id, StringComparison.OrdinalIgnoreCase));
                if (live == null)
                    throw new InvalidOperationException("Écran indisponible après l’échec.");
                // If the screen still matches the pre-change snapshot, nothing took effect and
                // only the record is rolled back.
                if (!live.SameMode(display))
                {
                    // If an external application changed the screen meanwhile, do not overwrite
                    // that newer choice with this older snapshot.
                    if (_recovery?.Expected is not { } expected || !live.SameMode(expected))
                        throw new InvalidOperationException("État d’écran différent : aucune restauration aveugle.");
                    Log("DISPLAY_REFRESH_RESTORE_REQUESTED", "failed_attempt: " + display.Refresh);
                    // Rolls back to the pre-change mode, which may itself be a rate applied
                    // earlier in the session, not Original.
                    var restored = WindowsDisplayRefresh.Change(current, live, display.Refresh, display.Signal);
                    if (!restored.SameMode(display))
                        throw new InvalidOperationException("Rollback non confirmé.");
                    Log("DISPLAY_REFRESH_RESTORE_COMPLETE", "failed_attempt: previous current mode restored");
                }
                RestoreRecoveryRecord(previousRecovery);
            }
            catch (Exception restore)
            {
                // Any failure here leaves the new record in memory and on disk, so a later restore
                // or RecoverAsync still knows the original mode.
                _recoveryNotice = LocalizationService.Format("Le changement d’écran a échoué; récupération conservée : {0}", new object?[] { restore.Message });
                Log("DISPLAY_REFRESH_RESTORE_FAILED", restore.Message);
            }
        }
    }

    private void RestoreRecoveryRecord(RecoveryState? previous)
    {
        // Logged as cleared rather than restored because no screen change was made.
        if (previous is null) ClearRecovery("no_effective_mode_change", restored: false);
        else { _recovery = previous; SaveRecovery(); }
    }

    private void RestoreCore(string reason, bool checkCurrent)
    {
        var original = _recovery?.Original;
        if (original == null)
            return;
        Log("DISPLAY_REFRESH_RESTORE_REQUESTED", $"session={_recovery!.SessionId} reason={reason} target={original.Refresh}");
        try
        {
            var current = WindowsDisplayRefresh.Read();
            var display = current.Displays.FirstOrDefault(d => d.Id.Equals(original.Id, StringComparison.OrdinalIgnoreCase));
            if (display == null)
                throw new InvalidOperationException("Écran absent; récupération conservée.");
            // Already at the original mode, for example set by hand, so the record is dropped
            // without a change.
            if (original.SameMode(display))
            {
                ClearRecovery("original_already_active");
                return;
            }
            // A match with the mode being switched to when the record was saved, or with the last
            // confirmed one, shows the screen still holds this process's change.
            if (checkCurrent && (_recovery!.Expected is not { } expectedMode || !expectedMode.SameMode(display)))
            {
                if (_recovery!.LastApplied is not { } lastApplied || !lastApplied.SameMode(display))
                {
                    // A user or another application has selected a new state meanwhile.
                    // Preserve the record instead of restoring a now-stale previous mode.
                    _recoveryNotice = "La configuration de l’écran a changé depuis l’incident. Quabenor la conserve et n’applique pas aveuglément l’ancien mode.";
                    Log("DISPLAY_REFRESH_CRASH_RECOVERY", "Screen changed externally; saved state retained, no blind restoration.");
                    return;
                }
            }
            // Restoring a rate the monitor no longer offers would fail, so the record is kept with
            // a notice instead.
            if (!WindowsDisplayRefresh.SupportedRates(display).Any(rate => rate.Same(original.Refresh)))
                throw new InvalidOperationException("Le mode précédent n’est plus proposé par l’écran.");
            var restored = WindowsDisplayRefresh.Change(current, display, original.Refresh, original.Signal);
            // Change's reported result is compared, so a silent refusal by the system keeps the
            // record.
            if (!original.SameMode(restored))
                throw new InvalidOperationException("La restauration n’a pas été confirmée.");
            ClearRecovery(reason);
        }
        catch (Exception ex)
        {
            // The state file deliberately remains: a mode change can outlive the process.
            _recoveryNotice = LocalizationService.Format("La fréquence précédente n’a pas pu être restaurée : {0}", new object?[] { ex.Message });
            Log("DISPLAY_REFRESH_RESTORE_FAILED", $"reason={reason} error={ex.Message}; recovery retained");
        }
    }

    private void SaveRecovery()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath)!);
        // Written to a side file first and moved over the record, so a crash while writing leaves
        // the previous record whole.
        var tmp = RecoveryPath + ".pending";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(_recovery, JsonOptions);
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            // Flush(true) pushes the bytes past the OS cache to the disk.
            stream.Write(bytes); stream.Flush(true);
        }
        File.Move(tmp, RecoveryPath, true);
        Log("DISPLAY_REFRESH_RECOVERY_STATE_SAVED", "session=" + _recovery!.SessionId);
    }

    private void ClearRecovery(string reason, bool restored = true)
    {
        // File.Delete ignores a missing file; the notice is cleared with the record because the
        // state it described is gone.
        File.Delete(RecoveryPath);
        _recovery = null;
        _recoveryBlocked = false; _recoveryNotice = null;
        Log(restored ? "DISPLAY_REFRESH_RESTORE_COMPLETE" : "DISPLAY_REFRESH_RECOVERY_STATE_CLEARED", reason);
    }

    private static void Log(string name, string details) => UiPerformanceTrace.Event(name, details);
}
