/*
 * When UI tracing is on, measures UI responsiveness around clicks, wheel input and scrolling, and
 * reports it through UiPerformanceTrace events. Input handlers push Stopwatch deadlines forward:
 * five seconds of activity and 0.9 s of scrolling. The first scroll opens a sample that subscribes
 * to CompositionTarget.Rendering and records GC and card-counter baselines. Every rendered frame
 * inside the scroll window is timed. The sample closes after two seconds or once scrolling lapses,
 * and then emits summary and threshold events. A 250 ms timer posts Input-priority dispatcher
 * items while input is active, measuring how long the UI queue takes to reach them.
 */
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Timer = System.Threading.Timer;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer.Services;

internal sealed class NavigationPerformanceMonitor : IDisposable
{
    private readonly Window _window; private readonly Func<string?> _screen;
    /// <summary>
    /// _activeUntil and _scrollUntil are Stopwatch deadlines written on the UI thread and read by
    /// the timer thread, hence Volatile; _sampleStarted is zero while no sample is open.
    /// </summary>
    private readonly Timer? _uiQueueTimer; private long _activeUntil, _scrollUntil, _lastFrame, _sampleStarted;
    private int _frames, _over16, _over33, _over50, _dropped, _scrollEvents, _wheelEvents;
    private double _frameTimeMs, _maxFrameMs; private int _gc0, _gc1, _gc2; private TimeSpan _gcPause;
    /// <summary>
    /// Baselines taken when a sample opens; the sample reports differences from them.
    /// </summary>
    private long _managedBytesAtStart; private (long Created, long Unloaded, long Recycled, long Metadata, long DecodeAttempts, long CacheHits, long Layout) _countersAtStart;
    /// <summary>
    /// _pingPending is 1 while a dispatcher ping is queued, so at most one is outstanding.
    /// </summary>
    private int _pingPending; private bool _renderingAttached, _disposed;
    internal NavigationPerformanceMonitor(Window window, Func<string?> screen)
    {
        _window = window; _screen = screen;
        // With tracing off no handlers or timer are created, which Dispose relies on.
        if (!UiPerformanceTrace.IsEnabled) return;
        // Passing true delivers these events even after child controls have marked them handled.
        window.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
        window.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel), true);
        window.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged), true);
        // Ticks every 250 ms on a thread-pool thread; PingUiQueue ignores ticks while input is
        // idle.
        _uiQueueTimer = new Timer(PingUiQueue, null, 250, 250);
    }
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var screen = _screen(); if (screen is null) return;
        UiPerformanceTrace.RecordInput(e.ChangedButton.ToString(), screen);
        // A click keeps queue pings active for five seconds.
        Volatile.Write(ref _activeUntil, Stopwatch.GetTimestamp() + 5 * Stopwatch.Frequency);
    }
    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var screen = _screen(); if (screen is null) return;
        UiPerformanceTrace.RecordInput("wheel", screen);
        _wheelEvents++;
        MarkScroll();
    }
    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scroll notifications with no vertical or horizontal movement are ignored.
        if (_screen() is null || (e.VerticalChange == 0 && e.HorizontalChange == 0)) return;
        _scrollEvents++;
        MarkScroll();
    }
    private void MarkScroll()
    {
        var now = Stopwatch.GetTimestamp();
        Volatile.Write(ref _activeUntil, now + 5 * Stopwatch.Frequency);
        // Each scroll extends the frame window by 0.9 s; frames after that deadline are not
        // counted.
        Volatile.Write(ref _scrollUntil, now + (long)(0.9 * Stopwatch.Frequency));
        // An open sample only has its deadlines extended; the first scroll opens one, subscribes
        // to per-frame rendering and records GC and counter baselines.
        if (_sampleStarted != 0) return;
        CompositionTarget.Rendering += OnRendering; _renderingAttached = true;
        _sampleStarted = now; _lastFrame = 0;
        _gc0 = GC.CollectionCount(0); _gc1 = GC.CollectionCount(1); _gc2 = GC.CollectionCount(2); _gcPause = GC.GetTotalPauseDuration();
        _managedBytesAtStart = GC.GetTotalMemory(false);
        _countersAtStart = UiPerformanceTrace.Counters;
    }
    private void OnRendering(object? sender, EventArgs e)
    {
        if (_sampleStarted == 0) return;
        var now = Stopwatch.GetTimestamp();
        // The first frame of a sample only sets _lastFrame, since there is no earlier frame to
        // measure from.
        if (now <= Volatile.Read(ref _scrollUntil) && _lastFrame != 0)
        {
            var frameMs = Stopwatch.GetElapsedTime(_lastFrame, now).TotalMilliseconds;
            _frames++; _frameTimeMs += frameMs;
            if (frameMs > 16.7) _over16++;
            if (frameMs > 33) _over33++;
            if (frameMs > 50) { _over50++; UiPerformanceTrace.Event("FRAME", "screen=" + _screen() + " duration_ms=" + frameMs.ToString("F1")); }
            if (frameMs > _maxFrameMs) _maxFrameMs = frameMs;
            // Dropped estimate: a 40 ms frame adds floor(40/16.7) - 1 = 1, and a 16 ms frame adds
            // 0.
            _dropped += Math.Max(0, (int)Math.Floor(frameMs / 16.7) - 1);
        }
        if (now <= Volatile.Read(ref _scrollUntil)) _lastFrame = now;
        // The sample closes after two seconds even if scrolling continues, or once the scroll
        // window lapses; a later scroll opens a new one.
        if (Stopwatch.GetElapsedTime(_sampleStarted, now) < TimeSpan.FromSeconds(2) && now <= Volatile.Read(ref _scrollUntil)) return;
        FlushScrollSample(now);
    }
    private void FlushScrollSample(long now)
    {
        if (_sampleStarted == 0) return;
        var seconds = Stopwatch.GetElapsedTime(_sampleStarted, now).TotalSeconds;
        var counters = UiPerformanceTrace.Counters;
        // FPS is frames divided by summed frame time, for example 60 frames over 1200 ms give 50.
        UiPerformanceTrace.Event("SCROLL_SAMPLE", $"screen={_screen()} duration_ms={seconds*1000:F1} " + $"fps={(_frames > 0 && _frameTimeMs > 0 ? _frames * 1000 / _frameTimeMs : 0):F1} " +
            $"frames={_frames} gt16={_over16} gt33={_over33} gt50={_over50} " + $"dropped_estimate={_dropped} max_frame_ms={_maxFrameMs:F1} " +
            $"wheel={_wheelEvents} scroll_changed={_scrollEvents} " +
            $"gc0={GC.CollectionCount(0) - _gc0} " + $"gc1={GC.CollectionCount(1) - _gc1} " + $"gc2={GC.CollectionCount(2) - _gc2} " + $"gc_pause_ms={(GC.GetTotalPauseDuration() - _gcPause).TotalMilliseconds:F1} " +
            $"cards_created={counters.Created - _countersAtStart.Created} " +
            $"cards_unloaded={counters.Unloaded - _countersAtStart.Unloaded} " +
            $"cards_recycled={counters.Recycled - _countersAtStart.Recycled} " +
            $"metadata_requests={counters.Metadata - _countersAtStart.Metadata} " +
            $"image_decode_attempts={counters.Decoded - _countersAtStart.DecodeAttempts} " +
            $"image_cache_hits={counters.ImageCacheHits - _countersAtStart.CacheHits} " +
            $"layout_passes={counters.Layouts - _countersAtStart.Layout}");
        // Extra events fire only past thresholds: any frame over 33 ms, at least 20 ms of GC
        // pause, or at least 50 cards created.
        if (_over33 > 0)
            UiPerformanceTrace.Event("UI_FRAME_DROP",
                $"screen={_screen()} duration_ms={_maxFrameMs:F1} " +
                $"gt16={_over16} gt33={_over33} gt50={_over50} " +
                $"dropped_estimate={_dropped}");
        var gcPause = GC.GetTotalPauseDuration() - _gcPause;
        var gcPauseMs = gcPause.TotalMilliseconds;
        if (gcPauseMs >= 20)
            UiPerformanceTrace.Event("GC_PAUSE",
                $"screen={_screen()} duration_ms={gcPauseMs:F1} " +
                $"gc0={GC.CollectionCount(0) - _gc0} gc1={GC.CollectionCount(1) - _gc1} " +
                $"gc2={GC.CollectionCount(2) - _gc2} " +
                $"managed_before_bytes={_managedBytesAtStart} " +
                $"managed_after_bytes={GC.GetTotalMemory(false)}");
        var created = counters.Created - _countersAtStart.Created;
        if (created >= 50)
            UiPerformanceTrace.Event("CARD_REBUILD_STATS",
                $"screen={_screen()} cards_created={created} " +
                $"cards_unloaded={counters.Unloaded - _countersAtStart.Unloaded} " +
                $"cards_recycled={counters.Recycled - _countersAtStart.Recycled} " +
                $"duration_ms={seconds*1000:F1}");
        // Unsubscribing and zeroing the tallies lets the next scroll open a fresh sample with new
        // baselines.
        _sampleStarted = 0;
        if (_renderingAttached)
        {
            CompositionTarget.Rendering -= OnRendering;
            _renderingAttached = false;
        }
        _lastFrame = 0; _frames = _over16 = _over33 = _over50 = _dropped = 0; _wheelEvents = _scrollEvents = 0; _frameTimeMs = _maxFrameMs = 0;
    }
    private void PingUiQueue(object? state)
    {
        // Skips the tick when disposed, when no input arrived in the last five seconds, or while
        // an earlier ping is still queued.
        if (_disposed || Stopwatch.GetTimestamp() > Volatile.Read(ref _activeUntil) || Interlocked.CompareExchange(ref _pingPending, 1, 0) != 0) return;
        var started = Stopwatch.GetTimestamp();
        try
        {
            // At Input priority, the measured wait shows how long input would sit behind UI work
            // already queued.
            _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                var queueMs = UiPerformanceTrace.Elapsed(started);
                // A wait of 50 ms or more is logged under two event names.
                if (queueMs >= 50)
                {
                    UiPerformanceTrace.Event("UI_BLOCK", "queue_wait_ms=" + queueMs.ToString("F1") + " screen=" + _screen());
                    UiPerformanceTrace.Event("UI_THREAD_BLOCK",
                        $"duration_ms={queueMs:F1} screen={_screen()} source=dispatcher_queue");
                }
                // Also closes a sample whose scroll window has already passed.
                if (_sampleStarted != 0 && Stopwatch.GetTimestamp() > Volatile.Read(ref _scrollUntil)) FlushScrollSample(Stopwatch.GetTimestamp());
                Interlocked.Exchange(ref _pingPending, 0);
            });
        }
        catch (InvalidOperationException) { Interlocked.Exchange(ref _pingPending, 0); }
    }
    public void Dispose()
    {
        if (_disposed) return; _disposed = true; _uiQueueTimer?.Dispose();
        if (!UiPerformanceTrace.IsEnabled) return;
        // New delegates over the same instance method compare equal, so these calls remove the
        // handlers added in the constructor.
        _window.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseDown));
        _window.RemoveHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnMouseWheel));
        _window.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        // Emits any sample still open before the monitor is released.
        FlushScrollSample(Stopwatch.GetTimestamp());
    }
}
