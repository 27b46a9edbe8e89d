/*
 * Immutable record types carrying a file path with optional series numbering, a target folder, a
 * per-file season and episode placement, and a plan that bundles these with options, warnings and
 * an error string.
 */
namespace FusePlayer.Services {

    /// <summary>
    /// The nullable numbers allow a source with no known series, season or episode, and callers may
    /// omit the trailing parameters because they have defaults.
    /// </summary>
    internal sealed record SeriesOrganizationSource(
        string Path,
        int? TmdbSeries,
        int? TmdbSeason,
        int? TmdbEpisode,
        bool LocalSpecial = false,
        int TmdbEpisodeId = 0,
        int? ViewSeason = null,
        int? ViewEpisode = null);

    internal sealed record SeriesOrganizationFolder(
        string Key,
        string Path,
        int Count,
        int Season,
        string Name);

    internal sealed record SeriesOrganizationEntry(
        string Path,
        int Season,
        int Episode,
        string SeasonName);

    /// <summary>
    /// PendingPaths defaults to null, so readers must check for null.
    /// </summary>
    internal sealed record SeriesOrganizationPlan(
        SeriesOrganizationEntry[] Entries,
        SeriesOrganizationFolder[] Folders,
        SeriesOrganizationOptions Options,
        string[] Warnings,
        string Error,
        string[]? PendingPaths = null);
}
