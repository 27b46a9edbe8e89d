using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;

namespace FusePlayer;

public partial class MainWindow
{
    // state
    private long _startupPlaybackTraceStartedAt;

    /// <summary>
    /// Opens the trace of one playback start in playback-startup.log: what asked for it, then each
    /// stage with its own time and the time since this start.
    /// </summary>
    private void BeginStartupPlaybackTrace(
        string label,
        bool contextReady = false,
        string? detail = null,
        bool trace = false,
        bool console = false,
        string? contextLabel = null)
    {
        _startupPlaybackTraceActive = true;
        _startupPlaybackTraceStartedAt = Stopwatch.GetTimestamp();
        var line = "Début de lecture • " + label +
            (string.IsNullOrWhiteSpace(contextLabel) ? string.Empty : " • " + contextLabel) +
            (string.IsNullOrWhiteSpace(detail) ? string.Empty : " • " + detail) +
            (contextReady ? " • contexte prêt" : string.Empty);
        PlayerDiagnosticLog.Enqueue(true, line);
        if (trace) UiPerformanceTrace.Event("STARTUP_PLAYBACK_BEGIN", line);
        if (console) Debug.WriteLine(line);
    }

    /// <summary>
    /// One stage of the playback start traced by BeginStartupPlaybackTrace; nothing is written
    /// when no start is being traced.
    /// </summary>
    private void TraceStartupPlaybackDuration(string stage, long stageStartedAt, string? detail = null)
    {
        if (!_startupPlaybackTraceActive) return;
        var elapsed = Stopwatch.GetElapsedTime(stageStartedAt).TotalMilliseconds;
        var total = Stopwatch.GetElapsedTime(_startupPlaybackTraceStartedAt).TotalMilliseconds;
        PlayerDiagnosticLog.Enqueue(true, string.Format(CultureInfo.InvariantCulture,
            "{0} : {1:0.0} ms (total {2:0} ms){3}", stage, elapsed, total,
            string.IsNullOrWhiteSpace(detail) ? string.Empty : " • " + detail));
    }

    /// <summary>
    /// The identity and titles of a playlist item from the catalogue (movie or episode, series,
    /// season, episode), adapted to a local series organisation. A network item, or a file the
    /// catalogue cannot be read for, gets a context from its location only.
    /// </summary>
    private void ResolvePlaylistPlaybackContext(PlaylistItem item, string origin)
    {
        PlaybackMediaContext? context = null;
        if (!item.IsNetwork)
        {
            try
            {
                var contexts = _mediaRepository.LoadPlaybackContexts([item.Location]);
                contexts.TryGetValue(Path.GetFullPath(item.Location), out context);
            }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                UiPerformanceTrace.Event("PLAYBACK_CONTEXT_FAILED", $"origin={origin} error={ex.GetType().Name}");
            }
        }

        item.PlaybackContext = context is null
            ? new PlaybackMediaContext(null, null, null, null, null, null, item.Title, item.Location, "location", LocalLookupSucceeded: false)
            : ApplyOrganizationPlaybackTitle(context);
    }

    /// <summary>
    /// Makes the item's context the one of the playing media and shows its title, and for an
    /// episode the series with its season and episode numbers.
    /// </summary>
    private void ApplyPlayerPlaybackContext(PlaylistItem item, string origin)
    {
        var context = item.PlaybackContext;
        _currentPlaybackContext = context;
        var title = !string.IsNullOrWhiteSpace(item.Title)
            ? item.Title
            : !string.IsNullOrWhiteSpace(context?.DisplayTitle) ? context.DisplayTitle : Path.GetFileNameWithoutExtension(item.Location);
        if (NowPlayingTitle is not null) NowPlayingTitle.Text = title;
        if (NowPlayingDetail is not null)
        {
            NowPlayingDetail.Text = context is { IsEpisode: true }
                ? string.Format(CultureInfo.InvariantCulture, "{0} • S{1:00}E{2:00}", context.SeriesTitle, context.SeasonNumber ?? 0, context.EpisodeNumber)
                : string.Empty;
            NowPlayingDetail.Visibility = NowPlayingDetail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        UiPerformanceTrace.Event("PLAYER_CONTEXT_APPLIED", PlaybackContextLog(context, origin));
    }

    private static string PlaybackContextLog(PlaybackMediaContext? context, string origin) =>
        context is null
            ? $"origin={origin} context=none"
            : $"origin={origin} media={context.MediaId ?? "-"} series={context.SeriesId?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
              $"season={context.SeasonNumber?.ToString(CultureInfo.InvariantCulture) ?? "-"} episode={context.EpisodeNumber?.ToString(CultureInfo.InvariantCulture) ?? "-"} " +
              $"source={context.TitleSource ?? "-"} local={context.LocalLookupSucceeded}";
}
