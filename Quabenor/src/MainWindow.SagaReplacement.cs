/*
 * Fetches fresh saga facts for one movie id through the metadata service, using the library's
 * language and the pass's token.
 */
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MovieSagaLookupScope
    {
        public int id;
        public MovieSagaStalenessScope staleness;

        internal Task<MovieSagaFacts> RecoverAsync()
        {
            return staleness.pass.recovery.owner._tmdbMetadataService.RecoverMovieSagaFactsAsync(id, staleness.pass.recovery.library.Language, staleness.pass.token);
        }
    }
}
