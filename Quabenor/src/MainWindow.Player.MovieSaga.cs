using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Fills the saga facts of the movies on view: stored facts first (read off the UI thread),
    /// then TMDB for the movies still without any. Each batch is applied only while the pass is
    /// current, which re-sorts the view when a saga changed. Movies left without facts are tried
    /// again after 15 minutes.
    /// </summary>
    private async Task RecoverMovieSagaForViewAsync(
        MediaLibraryData library,
        int[] ids,
        Dictionary<int, (DateTime ObservedUtc, int? CollectionId)> persisted,
        CancellationTokenSource cancellation)
    {
        var scope = new MovieSagaRecoveryScope
        {
            owner = this,
            cancellation = cancellation,
            library = library,
            ids = ids,
            persisted = persisted
        };
        var pass = new MovieSagaRecoveryPass { token = cancellation.Token, recovery = scope };
        try
        {
            var stored = await Task.Run(() => scope.ReadStoredFacts(cancellation.Token), cancellation.Token);
            if (!pass.IsStillCurrent())
            {
                return;
            }

            pass.ApplyRecoveredFacts(stored);
            var known = stored.Select(facts => facts.MovieId).ToHashSet();
            if (!scope.IsMetadataServiceConfigured())
            {
                return;
            }

            var recovered = new List<MovieSagaFacts>();
            foreach (int id in ids.Where(id => !known.Contains(id)))
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (await _tmdbMetadataService.RecoverMovieSagaFactsAsync(id, library.Language ?? string.Empty, cancellation.Token) is { } facts)
                {
                    recovered.Add(facts);
                    known.Add(id);
                }
            }

            if (recovered.Count > 0 && pass.IsStillCurrent())
            {
                pass.ApplyRecoveredFacts(recovered);
            }

            _movieSagaNextCheckUtc = known.Count < ids.Length ? DateTime.UtcNow.AddMinutes(15) : DateTime.MaxValue;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or System.Text.Json.JsonException)
        {
            UiPerformanceTrace.Event("MOVIE_SAGA_RECOVERY_FAILED", ex.GetType().Name);
            _movieSagaNextCheckUtc = DateTime.UtcNow.AddMinutes(15);
        }
        finally
        {
            if (ReferenceEquals(_movieSagaRecovery, cancellation))
            {
                _movieSagaRecovery = null;
            }
            cancellation.Dispose();
        }
    }
}
