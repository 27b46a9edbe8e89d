using System.Linq;
using System.Threading.Tasks;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The verified TMDb structure of the one series the sources belong to, read from its stored
    /// collection facts; null when the sources mix series or the structure is incomplete.
    /// </summary>
    private async Task<SeriesOrganizationReference?> EnsureSeriesReferenceAsync(SeriesOrganizationSource[] sources)
    {
        var series = sources.Select(item => item.TmdbSeries).Distinct().ToArray();
        if (series.Length != 1 || series[0] is not int id || id <= 0)
            return null;
        return await RunScheduled(
            () => SeriesOrganization.VerifiedReference(SeriesCollectionStore.Load(id), id),
            BackgroundResource.Sql,
            BackgroundWorkPriority.Interaction);
    }
}
