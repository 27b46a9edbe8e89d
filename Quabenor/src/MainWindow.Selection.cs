/*
 * Builds a renumbering plan for a set of series episode files and finds which files would move to
 * a different season or episode. If options are supplied without a forced refresh, the plan is
 * built directly. Otherwise the stored TMDB series facts are loaded from disk, refreshed from TMDB
 * when stale or flagged, and the plan is built on the background scheduler. The plan is then
 * compared with each file's current displayed numbering, and the outcome is written to trace
 * events.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using System.IO;
using System.Linq;
using System.Windows;

namespace FusePlayer;

public partial class MainWindow
{
    async System.Threading.Tasks.Task<SeriesOrganizationPlan> PreviewSeriesOrganization(
        SeriesOrganizationSource[] sources,
        SeriesOrganizationOptions? options,
        bool refresh,
        MediaLibraryData library)
    {
        // Caller-supplied options short-circuit everything below: no disk read, no TMDB refresh
        // and no tracing.
        if (options is not null && !refresh)
            return SeriesOrganization.Build(sources, options, false);
        var ids = sources
            .Select(item => item.TmdbSeries)
            .Distinct()
            .ToArray();
        // A series id is used only when all sources share one positive id. For example, {42,42}
        // gives 42, while {42,null} or {null} give 0, and 0 disables the refresh check.
        var id = ids.Length==1 && ids[0] is > 0 ? ids[0]!.Value : 0;
        SeriesCollectionFacts? facts = await _backgroundTaskScheduler.Schedule(
            "series.organization.reference",
            BackgroundWorkPriority.Interaction,
            BackgroundResource.Disk,
            _ => SeriesCollectionStore.Load(id));
        // A refresh happens when it is forced, when no facts are stored, when the facts were
        // observed more than a day ago, or when the official counts are flagged for validation.
        if (id>0&&(refresh||facts is null||
            facts.DefinitionObservedUtc<DateTime.UtcNow.AddDays(-1)||
            SeriesOfficialCounts.Calculate(facts, id).NeedsValidation))
        {
            ShowToast(refresh
                ? "Revérification de l’organisation en cours…"
                : "Vérification de la structure TMDB…");
            var refreshed=await _tmdbMetadataService.RefreshOrganizationStructureAsync(
                id,
                library.Language,
                ApplicationStartup.Cancellation,
                true);
            // An explicit recheck that cannot refresh throws instead of quietly reusing the old
            // facts; an automatic check carries on with whatever is stored.
            if(refresh&&!refreshed)
                throw new IOException(
                    "TMDB credentials unavailable for explicit structure recheck.");
            // The facts are reloaded so that the trace below reports the refreshed definition.
            facts=await _backgroundTaskScheduler.Schedule(
                "series.organization.reference-refreshed",
                BackgroundWorkPriority.Interaction,
                BackgroundResource.Disk,
                _ => SeriesCollectionStore.Load(id));
        }
        var plan = await _backgroundTaskScheduler.Schedule(
            "series.organization.preview",
            BackgroundWorkPriority.Interaction,
            BackgroundResource.Sql,
            _ => SeriesOrganization.Build(sources));
        // Paths are matched case-insensitively. ToDictionary throws if two entries share a path,
        // and the lookup below expects every source path to have an entry.
        var display = plan.Entries.ToDictionary(
            item => item.Path,
            StringComparer.OrdinalIgnoreCase);
        var changed = sources.Where(item =>
        {
            var next = display[item.Path];
            return next.Season!=item.ViewSeason
                || next.Episode!=item.ViewEpisode;
        }).ToArray();
        UiPerformanceTrace.Event(
            "SERIES_ORGANIZATION_ANALYSIS",
            $"series={id} files={sources.Length} " +
            $"reference_utc={facts?.DefinitionObservedUtc:O} " +
            $"source={facts?.DefinitionSource ?? "Unknown"} " +
            $"official_seasons={plan.Options.Reference?.Episodes.Select(
                item => item.Season).Distinct().Count()} " +
            $"official_episodes={plan.Options.Reference?.Episodes.Length} " +
            $"changed={changed.Length} " +
            $"error={plan.Error??"none"} warnings={plan.Warnings.Length}");
        // Only the first eight changed files get a mapping event; any others appear only in the
        // changed count above.
        foreach(var item in changed.Take(8))
        {
            var currentDisplay=display[item.Path];
            UiPerformanceTrace.Event(
                "SERIES_ORGANIZATION_MAPPING",
                $"series={id} path={item.Path} episode_id={item.TmdbEpisodeId} " +
                $"stored=S{item.TmdbSeason}E{item.TmdbEpisode} " +
                $"displayed=S{item.ViewSeason}E{item.ViewEpisode} " +
                $"target=S{currentDisplay.Season}E{currentDisplay.Episode}");
        }
        return plan;
    }
}
