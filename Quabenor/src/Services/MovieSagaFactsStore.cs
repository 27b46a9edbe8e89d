using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Faits TMDb de collection conservés indépendamment des budgets de secours,
/// de façon immuable et bornée dans le dossier data.
/// </summary>
internal sealed record MovieSagaFacts(
    int MovieId,
    int? CollectionId,
    string CollectionName,
    string ReleaseDate,
    string OriginalTitle,
    string DateSource,
    DateTime ObservedUtc)
{
    /// <summary>
    /// Strict comparison: a fact observed exactly 14 days ago is already stale.
    /// </summary>
    internal bool IsFresh(DateTime utcNow) => ObservedUtc > utcNow.AddDays(-14);
}

/// <summary>
/// Lecture et écriture explicite des faits de saga, avec fichier temporaire et
/// remplacement atomique pour éviter une mémoire vive comme état durable.
/// </summary>
internal static class MovieSagaFactsStore
{
    private static string DirectoryPath => Path.Combine(StorageRootService.MetadataRoot, "movie-saga");
    private static string FilePath(int id) => Path.Combine(DirectoryPath, $"{id}.json");

    /// <summary>Lit un fait valide ou retourne null sans altérer le cache existant.</summary>
    internal static MovieSagaFacts? Read(int id)
    {
        try
        {
            // A zero ObservedUtc or a body for another movie counts as a miss, as does a JSON
            // null.
            if (JsonSerializer.Deserialize<MovieSagaFacts>(File.ReadAllText(FilePath(id))) is { MovieId: > 0 } value
                && value.ObservedUtc.Ticks > 0
                && value.MovieId == id)
            {
                return value;
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file or directory is an ordinary miss and stays silent; only other
            // failures are traced.
            BackgroundSchedulerTrace.Event("MOVIE_SAGA_CACHE_READ_FAILED", $"movie={id} error={ex.GetType().Name}");
        }
        return null;
    }

    /// <summary>Écrit atomiquement un fait. L’échec reste local à ce cache facultatif.</summary>
    internal static void Save(MovieSagaFacts facts)
    {
        var path = FilePath(facts.MovieId);
        // A unique temp name keeps concurrent saves of one movie apart, and the same directory
        // keeps the move a rename.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            File.WriteAllText(temp, JsonSerializer.Serialize(facts));
            // Replacing the whole file means a reader sees the old or the new fact, never a
            // partial one.
            File.Move(temp, FilePath(facts.MovieId), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BackgroundSchedulerTrace.Event("MOVIE_SAGA_CACHE_WRITE_FAILED", $"movie={facts.MovieId} error={ex.GetType().Name}");
            // A failed cleanup is ignored, since the write failure is already traced.
            try { File.Delete(temp); } catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException) { }
        }
    }
}
