using System.Globalization;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class SmartPlaylistService
{
    /// <summary>
    /// One rule against one catalogue entry. A value the entry lacks (no metadata, no progress, no
    /// date) matches only the negative operators (IsNot, NotContains).
    /// </summary>
    private bool Evaluate(SmartPlaylistRule rule, Candidate candidate)
    {
        var metadata = candidate.Metadata;
        var progress = candidate.Progress;
        var watched = progress?.IsWatched == true;
        var started = progress != null && IsStarted(progress);
        return rule.Field switch
        {
            "Type" => CompareList([EntryType(candidate)], rule),
            "Library" => CompareList(candidate.Libraries, rule),
            "NormalPlaylist" => CompareList(candidate.NormalPlaylists, rule),
            "WatchState" => CompareList([watched ? "Vu" : started ? "En cours" : "Non vu"], rule),
            "NeverStarted" => CompareBoolean(!started, rule),
            "Progress" => CompareNumber(progress is null ? null
                : progress.DurationMilliseconds > 0 ? Math.Min(100d, progress.PositionMilliseconds * 100d / progress.DurationMilliseconds)
                : watched ? 100 : 0, rule),
            "LastWatched" => CompareDate(progress?.UpdatedUtc, rule),
            "TmdbAssociation" => CompareBoolean(metadata?.TmdbId > 0, rule),
            "TmdbRating" => CompareNumber(metadata?.TmdbRating, rule),
            "SeriesStatus" => CompareText(metadata?.SeriesStatus, rule),
            "Genre" => CompareList(Split(metadata?.Genres), rule),
            "Runtime" => CompareNumber(metadata?.RuntimeMinutes, rule),
            "Year" => CompareNumber(int.TryParse(metadata?.ReleaseYear, NumberStyles.None, CultureInfo.InvariantCulture, out var year) ? year : null, rule),
            "Added" => CompareDate(candidate.AddedUtc, rule),
            "Actor" => int.TryParse(rule.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var actor)
                && (metadata?.Cast.Any(member => member.TmdbId == actor) == true) == (rule.Operator != "IsNot"),
            "Title" => CompareText(string.IsNullOrWhiteSpace(metadata?.DisplayTitle)
                ? Path.GetFileNameWithoutExtension(candidate.Path) : metadata.DisplayTitle, rule),
            "Certification" => CompareText(metadata?.ContentRating, rule),
            "Poster" => CompareBoolean(!string.IsNullOrWhiteSpace(metadata?.PosterLocalPath) && File.Exists(metadata.PosterLocalPath), rule),
            "Backdrop" => CompareBoolean(!string.IsNullOrWhiteSpace(metadata?.BackdropLocalPath) && File.Exists(metadata.BackdropLocalPath), rule),
            "LocalComplete" or "LocalIncomplete" or "LocalError" =>
                CompareBoolean(bool.Parse(LocalAvailabilityValue(rule.Field, candidate, metadata)), rule),
            "Watchlist" => CompareBoolean(candidate.UserState.Watchlist, rule),
            "Hidden" => CompareBoolean(IsEffectivelyHidden(candidate), rule),
            "Season" => CompareNumber(metadata?.SeasonNumber, rule),
            "Episode" => CompareNumber(metadata?.EpisodeNumber, rule),
            "SeriesStarted" => CompareBoolean(candidate.SeriesStarted, rule),
            "UnwatchedStartedEpisode" => CompareBoolean(metadata?.EpisodeNumber != null && candidate.SeriesStarted && !watched, rule),
            _ => false,
        };
    }

    /// <summary>Film, Épisode, Saison (a synthetic season folder), Série, else the library's guess.</summary>
    private static string EntryType(Candidate candidate)
    {
        var metadata = candidate.Metadata;
        if (metadata is null || metadata.TmdbId <= 0 && metadata.SeriesTmdbId is not > 0) return candidate.TypeFallback;
        if (metadata.MediaType == "movie") return "Film";
        if (metadata.EpisodeNumber != null) return "Épisode";
        return candidate.Synthetic && metadata.SeasonNumber != null ? "Saison" : "Série";
    }

    private static IEnumerable<string> Split(string? values) =>
        (values ?? "").Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool CompareBoolean(bool value, SmartPlaylistRule rule) =>
        bool.TryParse(rule.Value, out var expected) && (value == expected) == (rule.Operator == "Is");

    private static bool CompareText(string? value, SmartPlaylistRule rule)
    {
        var text = value ?? "";
        var expected = rule.Value.Trim();
        return rule.Operator switch
        {
            "Is" => string.Equals(text.Trim(), expected, StringComparison.OrdinalIgnoreCase),
            "IsNot" => !string.Equals(text.Trim(), expected, StringComparison.OrdinalIgnoreCase),
            "Contains" => text.Contains(expected, StringComparison.OrdinalIgnoreCase),
            "NotContains" => !text.Contains(expected, StringComparison.OrdinalIgnoreCase),
            "StartsWith" => text.TrimStart().StartsWith(expected, StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>Between includes both ends, in either order.</summary>
    private static bool CompareNumber(double? value, SmartPlaylistRule rule)
    {
        if (!Number(rule.Value, out var first)) return false;
        if (value is not { } number) return rule.Operator == "IsNot";
        return rule.Operator switch
        {
            "Is" => number == first,
            "IsNot" => number != first,
            "Greater" => number > first,
            "GreaterOrEqual" => number >= first,
            "Less" => number < first,
            "LessOrEqual" => number <= first,
            "Between" => Number(rule.SecondValue ?? "", out var second)
                && number >= Math.Min(first, second) && number <= Math.Max(first, second),
            _ => false,
        };
    }

    /// <summary>
    /// Absolute dates are whole UTC days (Before is earlier than that day, After later than it,
    /// Between includes both days); LastDays and OlderDays count days back from now.
    /// </summary>
    private static bool CompareDate(DateTime? value, SmartPlaylistRule rule)
    {
        if (value is not { } date || date == default) return false;
        var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
        static DateTime? Day(string? text) => DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day) ? day.Date : null;
        switch (rule.Operator)
        {
            case "LastDays" or "OlderDays":
                if (!Number(rule.Value, out var days) || days < 0) return false;
                var limit = DateTime.UtcNow.AddDays(-days);
                return rule.Operator == "LastDays" ? utc >= limit : utc < limit;
            case "Before": return Day(rule.Value) is { } before && utc < before;
            case "After": return Day(rule.Value) is { } after && utc >= after.AddDays(1);
            case "Between":
                if (Day(rule.Value) is not { } start || Day(rule.SecondValue) is not { } end) return false;
                if (end < start) (start, end) = (end, start);
                return utc >= start && utc < end.AddDays(1);
            default: return false;
        }
    }
}
