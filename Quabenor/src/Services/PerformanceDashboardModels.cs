/*
 * Defines the records behind a performance dashboard: single timed events, a summary computed from
 * them, and a snapshot that bundles both with queue state and a failed-source count. From makes
 * one pass over the events, skipping the "Tâches" category, and tallies navigation timings plus
 * anomaly counts by event name.
 */
using System;
using System.Collections.Generic;

namespace FusePlayer.Services;

internal sealed record PerformanceEvent(
    DateTime Timestamp,
    string Session,
    string Category,
    string Name,
    double DurationMs,
    string Details,
    bool Anomaly)
{
    /// <summary>
    /// A duration of zero or less shows a dash instead of milliseconds.
    /// </summary>
    public string Display => $"{Timestamp.ToLocalTime():dd/MM HH:mm:ss}  {Category,-13}  {(DurationMs > 0 ? $"{DurationMs:0} ms" : "—"),7}  {Name}  {Details}";
}

internal sealed record PerformanceMeasurementSummary(
    int Samples,
    double? AverageNavigationMs,
    double? SlowestNavigationMs,
    int SlowMenus,
    int SlowSql,
    int UiBlocks,
    int SlowFrames)
{
    internal static PerformanceMeasurementSummary From(IEnumerable<PerformanceEvent> events)
    {
        var measured = 0;
        var navigationSamples = 0;
        var navigationTotal = 0d;
        var slowest = 0d;
        var slowMenus = 0;
        var slowSql = 0;
        var blocks = 0;
        var frames = 0;

        foreach (var item in events)
        {
            if (item.Category == "Tâches")
            {
                continue;
            }

            measured++;
            // Selection actions and non-positive durations are excluded; for example, durations of
            // 120 and 80 give an average of 100 and a slowest of 120.
            if (item.Name == "NAVIGATION_PERF" && item.Category == "Navigation" && item.DurationMs > 0
                && !item.Details.Contains("action=selection.", StringComparison.OrdinalIgnoreCase))
            {
                navigationSamples++;
                navigationTotal += item.DurationMs;
                slowest = Math.Max(slowest, item.DurationMs);
            }

            // Unflagged events still count toward Samples, and flagged events with other names
            // fall into no bucket.
            if (!item.Anomaly)
            {
                continue;
            }

            switch (item.Name)
            {
                case "MENU_PERF": slowMenus++; break;
                case "SQL_SLOW_QUERY": slowSql++; break;
                case "UI_THREAD_BLOCK": blocks++; break;
                case "UI_FRAME_DROP": frames++; break;
            }
        }

        // With no navigation samples, both timing fields are null rather than zero.
        return new PerformanceMeasurementSummary(
            measured,
            navigationSamples == 0 ? null : navigationTotal / navigationSamples,
            navigationSamples == 0 ? null : slowest,
            slowMenus,
            slowSql,
            blocks,
            frames);
    }
}

internal sealed record PerformanceSnapshot(
    IReadOnlyList<PerformanceEvent> Events,
    BackgroundQueueSnapshot Queue,
    DateTime CollectedUtc,
    PerformanceMeasurementSummary Summary,
    int FailedSources);
