using System.Globalization;

namespace FusePlayer.Models;

/// <summary>
/// One verified playback span. Durations come only from measured bounds, never metadata.
/// </summary>
internal sealed record WatchInterval(
    string Id,
    string SessionId,
    string GroupId,
    string MediaId,
    string Location,
    long StartedTicks,
    long EndedTicks,
    string LocalDay,
    long PlayedMilliseconds,
    long FromMilliseconds,
    long ToMilliseconds,
    long DurationMilliseconds,
    bool ReachedWatched,
    long MaximumPositionMilliseconds = 0);

/// <summary>
/// An inclusive range of local days. An open bound extends to the earliest or latest date.
/// </summary>
internal sealed record StatisticsPeriod(DateTime? From, DateTime? Through)
{
    /// <summary>
    /// Both bounds render as fixed-width yyyy-MM-dd, so they compare in date order as plain
    /// strings. An open start becomes the minimum DateTime day.
    /// </summary>
    public string FromDay => (From ?? DateTime.MinValue).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// An open end becomes the maximum DateTime day, so an unbounded period still yields a
    /// comparable string.
    /// </summary>
    public string ThroughDay => (Through ?? DateTime.MaxValue).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Equal periods always produce equal keys, and the two open forms differ from any explicit
    /// range.
    /// </summary>
    public string Key => FromDay + "/" + ThroughDay;
}

/// <summary>
/// One named line of a statistics table.
/// </summary>
internal sealed record StatisticsRow(
    string Name,
    double Milliseconds,
    int Count = 0,
    string Detail = "",
    double Percentage = 0)
{
    public string Time => WatchStatisticsFormat.Duration(Milliseconds);

    public string CountText => Count.ToString("N0");

    /// <summary>The first day of the row when its name is a year, a month or a day.</summary>
    public DateTime? PeriodStart
    {
        get
        {
            // A four-character year gets "-01-01" and a seven-character year-month gets "-01"
            // appended. Any other name is parsed as it stands. A name that is not such a date,
            // such as a genre or person, gives null.
            var day = Name.Length switch
            {
                4 => Name + "-01-01",
                7 => Name + "-01",
                _ => Name
            };
            // The invariant culture and exact format keep parsing independent of the user's
            // locale.
            return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.NoCurrentDateDefault, out var start)
                ? start
                : null;
        }
    }
}

/// <summary>
/// The single source of truth for watched-completion thresholds. The playback engine,
/// the event correlator, and the statistics derivation all route through this, so a
/// played-through title is "watched" by exactly one arithmetic in every path.
///
/// Completion has two *separate* notions, which must not be conflated:
///   - watched = furthest position reached
///   - replay  = credited view-time
/// A title can be watched without every second having been measured, and measured
/// without every second having been genuinely played.
/// </summary>
internal static class WatchCompletionPolicy
{
    /// <summary>Position fraction at which a title is complete. Kept somewhat low
    /// because DLNA renderers frequently stop a few seconds short of the reported end.</summary>
    internal const double PositionFraction = 0.8;

    /// <summary>Credited fraction at which a session counts as a replay. Watched itself
    /// does not constitute a replay: skipping to the end should not fill that statistic.</summary>
    internal const double ReplayStartFraction = 0.2;

    /// <summary>Absolute floor for a replay bound. On a three-minute clip, 20% is 36s,
    /// which would fill the Replays recap with clips that were never meaningfully
    /// rewatched. 60s is an absolute minimum of credited play, far below any real
    /// title's 20% mark, so long content is unaffected.</summary>
    internal const long MinimumReplayMilliseconds = 60_000;

    /// <summary>
    /// A zero or negative duration is never reached, which also avoids dividing by zero. The
    /// position is clamped into [0, duration], so reports past the end count as exactly 1. For
    /// example, 80,000 of 100,000 ms gives 0.8 and is reached.
    /// </summary>
    internal static bool Reached(long position, long duration)
        => duration > 0 && (double)Math.Clamp(position, 0, duration) / duration >= PositionFraction;
}

/// <summary>
/// Share-wide truth. These values are immutable and derived without any personal history.
/// </summary>
internal sealed class WatchStatisticsSnapshot
{
    public string SourceToken { get; init; } = "";

    public string PeriodKey { get; init; } = "";

    public DateTime CalculatedUtc { get; init; }

    public long TotalMilliseconds { get; init; }

    public long YearMilliseconds { get; init; }

    public long MonthMilliseconds { get; init; }

    public long AllTimeMilliseconds { get; init; }

    public List<StatisticsRow> Days { get; init; } = [];

    public List<StatisticsRow> Months { get; init; } = [];

    public List<StatisticsRow> Years { get; init; } = [];

    public List<StatisticsRow> Genres { get; init; } = [];

    /// <summary>Distinct actors, not episodes: credits are stored per item, so summing
    /// them would count a series' cast once per episode and could never add to 100%.</summary>
    public List<StatisticsRow> Actors { get; init; } = [];

    public List<StatisticsRow> Directors { get; init; } = [];

    public List<StatisticsRow> Series { get; init; } = [];

    /// <summary>Time by share/library. Watched counts are not computed: counting a
    /// title once per viewing would require that library's grouping, which this view
    /// deliberately does not apply.</summary>
    public List<StatisticsRow> Libraries { get; init; } = [];

    /// <summary>Titles that satisfy the replay rule above, ranked by count.</summary>
    public List<StatisticsRow> MostRewatched { get; init; } = [];

    public int DistinctActors { get; init; }

    /// <summary>From <c>MeasuredCompletion</c>: titles whose furthest position reached
    /// <see cref="WatchCompletionPolicy.PositionFraction"/>. Not the same as having been
    /// played through — that is <see cref="MeasuredMoviesCompleted"/>.</summary>
    public int CompletedMovies { get; init; }

    public int WatchedEpisodes { get; init; }

    public int CompletedSeries { get; init; }

    public int StartedMedia { get; init; }

    /// <summary>All recognised finished viewings of a playable title. A movie and an
    /// episode both count here, so this can exceed the number of measured titles.</summary>
    public int CompletedViewings { get; init; }

    /// <summary>The recognised film subset of <see cref="CompletedViewings"/>.</summary>
    public int CompletedMovieViewings { get; init; }

    /// <summary>From <c>MeasuredCompletion</c>: movies whose credited playback covered the whole
    /// duration. Strictly no seek or sync gap. Label: "Completed movies".</summary>
    public int MeasuredMoviesCompleted { get; init; }

    /// <summary>Episodes similarly measured. Label: "Watched episodes".</summary>
    public int MeasuredEpisodesCompleted { get; init; }

    /// <summary>Viewings beyond each title's first complete one in the period.</summary>
    public int Rewatches { get; init; }

    /// <summary>Longest single credited interval. Not a movie runtime: consecutive
    /// intervals are never merged.</summary>
    public long LongestMilliseconds { get; init; }

    public double RemainingMilliseconds { get; init; }

    public int UnknownDurations { get; init; }

    public int IncompleteMetadata { get; init; }

    public string FirstMeasuredDay { get; init; } = "";
}

/// <summary>
/// Per-actor rows for one source and period. DistinctActors is held separately from the row list.
/// </summary>
internal sealed record ActorStatisticsSnapshot(
    string SourceToken,
    string PeriodKey,
    int DistinctActors,
    IReadOnlyList<StatisticsRow> Rows,
    int CompletedMediaCount);

internal static class WatchStatisticsFormat
{
    public static string Duration(double milliseconds)
    {
        // Negative input shows as "0 min". For example, 5,400,000 ms is 90 minutes and shows as "1
        // h 30 min", and 90,000 ms is 1.5 minutes and shows as "1.5 min". The minute part is
        // truncated, not rounded, so 89.9 minutes shows as "1 h 29 min".
        var minutes = Math.Max(0, milliseconds) / 60_000;
        // Neither branch passes a culture, so digit grouping and the decimal separator follow the
        // current culture.
        return minutes >= 60
            ? $"{(long)(minutes / 60):N0} h {(int)(minutes % 60):00} min"
            : $"{minutes:0.#} min";
    }
}
