using System;
using System.Linq;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The verified TMDb structure of the one series the sources belong to, read from its stored
    /// collection facts; null when the sources mix series or the structure is incomplete. As in
    /// PreviewSeriesOrganization, the facts are fetched again from TMDB first on an explicit
    /// recheck, when none are stored, when they are over one day old or their counts are doubtful.
    /// </summary>
    private async Task<SeriesOrganizationReference?> EnsureSeriesReferenceAsync(SeriesOrganizationSource[] sources,
        MediaLibraryData library, bool refresh = false)
    {
        var series = sources.Select(item => item.TmdbSeries).Distinct().ToArray();
        if (series.Length != 1 || series[0] is not int id || id <= 0)
            return null;
        var facts = await RunScheduled(() => SeriesCollectionStore.Load(id), BackgroundResource.Disk, BackgroundWorkPriority.Interaction);
        if (refresh || facts is null || facts.DefinitionObservedUtc < DateTime.UtcNow.AddDays(-1)
            || SeriesOfficialCounts.Calculate(facts, id).NeedsValidation)
        {
            if (await _tmdbMetadataService.RefreshOrganizationStructureAsync(id, library.Language, ApplicationStartup.Cancellation, true))
                facts = await RunScheduled(() => SeriesCollectionStore.Load(id), BackgroundResource.Disk, BackgroundWorkPriority.Interaction);
        }
        return SeriesOrganization.VerifiedReference(facts!, id);
    }
}
