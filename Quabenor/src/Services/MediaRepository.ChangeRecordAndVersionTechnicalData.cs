/*
 * Fills in missing technical data for movie versions: each duplicate item whose matching version
 * still stores the empty object "{}" is probed from disk on the shared background scheduler, and
 * the result is written back on the SQL resource. The write only lands if the row is still empty
 * and the entity still points at the probed file. A successful write invalidates the version index
 * and publishes a MediaRepositoryChange to listeners.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// Change notification published by the repository; Kind names what changed (this file publishes
/// "movie_versions"), and every other field is optional, defaulting to an empty string or null.
/// </summary>
public sealed record MediaRepositoryChange(
    string Kind,
    string MediaId = "",
    string FilePath = "",
    string? PreviousPath = null,
    IReadOnlyList<string>? Paths = null,
    IReadOnlyList<(string OldPath, string NewPath)>? PathMoves = null);

public sealed partial class MediaRepository
{
    /// <summary>
    /// Items are handled one at a time, awaiting the probe and then the persist before moving on,
    /// so this loop never has two probes running at once.
    /// </summary>
    private async Task PopulateMissingMovieVersionTechnicalDataAsync(IReadOnlyList<DuplicateMediaItem> items)
    {
        foreach (var item in items)
        {
            try
            {
                var work = GetMovieWork(item.Path);
                // Matches the item's path ignoring case; a missing work or version leaves version
                // null.
                var version = work?.Versions.FirstOrDefault(candidate => string.Equals(candidate.Path, item.Path, StringComparison.OrdinalIgnoreCase));
                // Skips items with no matching version and versions whose technical JSON is
                // anything other than "{}", so versions that already hold data are not probed
                // again.
                if (version?.TechnicalJson is not "{}")
                    continue;

                // Probing runs at offscreen priority on the disk resource; a null result skips the
                // persist step.
                var technical = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                    "movie.version.probe",
                    BackgroundWorkPriority.Offscreen,
                    BackgroundResource.Disk,
                    cancellationToken => MediaTechnicalProbe.ProbeMovieVersionAsync(item.Path, cancellationToken),
                    $"movie.version.probe:{item.MediaId}");
                if (technical is not null)
                    await BackgroundTaskScheduler.Shared.Schedule(
                        "movie.version.persist",
                        BackgroundWorkPriority.Offscreen,
                        BackgroundResource.Sql,
                        cancellationToken => UpdateMovieVersionRuntimeMetrics(item.MediaId, technical.AudioStreams, item.Path, technical.Chapters),
                        $"movie.version.persist:{item.MediaId}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole loop and leaves later items unprobed, while any
                // other failure is only traced and the loop goes on to the next item.
                break;
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("MOVIE_VERSION_PROBE_FAILED", $"media_id={item.MediaId} error={ex}");
            }
        }
    }

    /// <summary>
    /// Records the audio streams and chapter starts probed for a version, while the version still
    /// has no technical data and its file is still the probed one.
    /// </summary>
    private void UpdateMovieVersionRuntimeMetrics(string mediaId, IReadOnlyList<string> audioStreams, string path, IReadOnlyList<double> chapters)
    {
        using var connection = QuabenorCatalogDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        // The technical_json='{}' guard keeps data written after the probe began from being
        // overwritten, and the EXISTS check drops the result if the entity with this id no longer
        // has the probed path.
        command.CommandText = """
            UPDATE movie_versions SET technical_json=$technical, updated_ticks=$ticks
            WHERE version_id=$id AND technical_json='{}'
              AND EXISTS(SELECT 1 FROM media_entities WHERE media_id=$id AND file_path=$path);
            """;
        // Stored as JSON with AudioStreams and Chapters properties, chapters as a list of numbers.
        command.Parameters.AddWithValue("$technical", JsonSerializer.Serialize(new { AudioStreams = audioStreams, Chapters = chapters }));
        command.Parameters.AddWithValue("$ticks", DateTime.UtcNow.Ticks);
        command.Parameters.AddWithValue("$id", mediaId);
        command.Parameters.AddWithValue("$path", path);
        // Zero affected rows means a guard rejected the write, so nothing is invalidated or
        // published.
        if (command.ExecuteNonQuery() > 0)
        {
            InvalidateMovieVersionIndex();
            PublishChange(new MediaRepositoryChange("movie_versions", mediaId, path));
        }
    }
}
