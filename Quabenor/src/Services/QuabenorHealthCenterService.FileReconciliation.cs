/*
 * Matches catalogue entries whose files have gone missing against files that still exist in each
 * library, and moves an entry to a new path only when one verified target is certain. A shared
 * snapshot is turned into case-insensitive lookups. For each library, the code then collects the
 * missing entries and gathers candidate files, walking the folder trees when `deep` is set. It
 * fingerprints the candidates and scores each one, saving a per-library checkpoint after every
 * entry. Results from all libraries are then merged, and relocations are applied in one repository
 * batch. In deep mode, sampled fingerprints are stored last for existing entries that lack one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Returns one result per missing MediaId, keyed case-insensitively. A non-null `probeKeys`
    /// limits the work to entities whose `FileUnitKey` it contains. `deep` turns on the folder
    /// walk, the sampled fingerprints used for checkpoints, and the final storing of fingerprints.
    /// </summary>
    private Dictionary<string, FileRelocationResult> ReconcileLibraryFiles(HealthRepositorySnapshot snapshot, IReadOnlyList<MediaLibraryData> libraries, bool deep, CancellationToken token, HashSet<string>? probeKeys = null)
    {
        var data = HealthLibraryScope.Build(snapshot, libraries, token).Data;
        // Stored fingerprints keyed by MediaId; an entity missing from this map can still be
        // matched, but only through its baseline or its series.
        var fingerprints = MediaFileFingerprint.Load();
        // When several metadata rows share a path, differing only by case or otherwise, the first
        // one wins.
        var byPath = data.Metadata.GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var baselines = data.Baselines.GroupBy(b => b.MediaId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Keeps the longest recorded duration per path: progress rows of 1,200,000 ms and
        // 1,250,000 ms for the same file give 1,250,000.
        var progression = data.Progress.GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Max(p => p.DurationMilliseconds), StringComparer.OrdinalIgnoreCase);
        // A path can belong to several libraries, so each path maps to the set of library keys
        // that list it.
        var memberships = data.LibraryFiles.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(f => f.LibraryKey).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        // All missing entities that have a stored fingerprint, grouped by that fingerprint's size.
        // This is not tied to the current library, so the final check can find a competing missing
        // entry that would match the same target just as well.
        var entitiesBySize = data.Entities
            .Where(entity => fingerprints.ContainsKey(entity.MediaId) &&
                             !File.Exists(entity.Path) &&
                             !Directory.Exists(entity.Path))
            .DistinctBy(entity => entity.MediaId)
            .GroupBy(entity => fingerprints[entity.MediaId].Size)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var results = new Dictionary<string, FileRelocationResult>(StringComparer.OrdinalIgnoreCase);

        foreach (var library in libraries)
        {
            Scheduler.YieldToPlayback(token);
            var libraryKey = LibraryIndexStore.GetLibraryKey(library);
            // An entity counts as absent for this library only if the library lists its path, its
            // extension is eligible, and neither a file nor a directory exists at that path.
            var absent = data.Entities.Where(e =>
                (probeKeys is null || probeKeys.Contains(FileUnitKey(e))) &&
                (memberships.GetValueOrDefault(e.Path)?.Contains(libraryKey) ?? false) && RelocationExtensions.Contains(Path.GetExtension(e.Path)) &&
                !File.Exists(e.Path) && !Directory.Exists(e.Path)).ToArray();
            // With nothing missing, no operation is started and no checkpoint is read or written
            // for this library.
            if (absent.Length == 0) continue;
            var absentIds = absent.Select(a => a.MediaId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Set whenever part of the search cannot be inspected. It is stored in every result of
            // this library and later blocks automatic relocation of those results.
            var searchIncomplete = false;
            // Candidates start as this library's known files that still exist; the deep walk and
            // the explicitly listed files add to this set.
            var present = data.LibraryFiles
                .Where(f => f.LibraryKey == libraryKey && File.Exists(f.Path))
                .Select(f => f.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (deep)
            {
                foreach (var root in library.Folders ?? [])
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // An explicit stack walks the tree depth-first without recursion.
                        var roots = new Stack<string>();
                        roots.Push(Path.GetFullPath(root));
                        while (roots.TryPop(out var current))
                        {
                            Scheduler.YieldToPlayback(token);
                            Scheduler.ReportCurrentWork("Recherche des fichiers — " + library.Name + $" · {present.Count:N0} candidats", null, null, "éléments", "");
                            // Reparse points such as junctions and symbolic links are not
                            // followed, so anything behind them is never searched, and the search
                            // is flagged incomplete.
                            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { searchIncomplete = true; continue; }
                            foreach (var child in Directory.EnumerateFileSystemEntries(current))
                            {
                                token.ThrowIfCancellationRequested();
                                var childAttributes = File.GetAttributes(child);
                                if ((childAttributes & FileAttributes.ReparsePoint) != 0) { searchIncomplete = true; continue; }
                                if ((childAttributes & FileAttributes.Directory) != 0) roots.Push(child);
                                else if (RelocationExtensions.Contains(Path.GetExtension(child))) present.Add(child);
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                    {
                        // Because the catch wraps the whole walk of one root, a single unreadable
                        // folder stops the rest of that root; the other roots are still walked.
                        searchIncomplete = true;
                        UiPerformanceTrace.Event("MEDIA_RELOCATION_SEARCH_INCOMPLETE", $"library={library.Name} root={root} error={ex.Message}");
                    }
                }
            }
            // Files listed directly on the library are added even without `deep`.
            foreach (var file in library.Files ?? []) if (File.Exists(file)) present.Add(file);
            // Paths that `WithinLibrary` rejects are dropped, whichever source they came from.
            present.RemoveWhere(path => !WithinLibrary(path, library));
            var bySize = new Dictionary<long, List<string>>();
            var candidateFingerprints = new Dictionary<string, MediaFileFingerprint>(StringComparer.OrdinalIgnoreCase);
            // Sorting makes the capture order, and the order inside each size list, the same from
            // run to run.
            foreach (var path in present.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                Scheduler.YieldToPlayback(token);
                // This capture is called with `false`. A file that cannot be captured is left out
                // of the candidates and marks the search incomplete.
                var file = MediaFileFingerprint.Capture(path, false, token); if (file is null) { searchIncomplete = true; continue; }
                candidateFingerprints[path] = file;
                if (!bySize.TryGetValue(file.Size, out var list)) bySize[file.Size] = list = [];
                list.Add(path);
            }
            // Builds a SHA-256 hex key over everything that shapes the outcome: the policy number,
            // the mode, the missing entries with their baselines and fingerprints, the candidates,
            // the metadata, the durations and the completeness flag. A change in any of these
            // produces a different key, and the saved checkpoint is then discarded.
            var unitInvariant = System.Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                ReconciliationPolicy = 2,
                Deep = deep,
                Absent = absent,
                Baseline = baselines.Where(p => absentIds.Contains(p.Key)).OrderBy(p => p.Key),
                Fingerprints = fingerprints.Where(p => absentIds.Contains(p.Key)).OrderBy(p => p.Key),
                Candidates = candidateFingerprints.OrderBy(p => p.Key),
                Metadata = data.Metadata.Select(m => new { m.Path, m.Title, m.SeriesTmdbId, m.TmdbId, m.SeasonNumber, m.EpisodeNumber }),
                Duration = progression.OrderBy(p => p.Key),
                incomplete = searchIncomplete
            })));
            // One checkpoint file per library key in the state directory, overwritten after each
            // entry.
            var checkpointPath = Path.Combine(StateDirectory, "reconcile-" + libraryKey + ".json");
            // The default is an empty checkpoint tagged with the current key; it is used when no
            // valid saved one exists.
            var checkpoint = new ReconciliationCheckpoint(unitInvariant, new(), new());
            try
            {
                if (File.Exists(checkpointPath))
                {
                    var candidate = JsonSerializer.Deserialize<ReconciliationCheckpoint>(File.ReadAllText(checkpointPath));
                    // A saved checkpoint is reused only if it was built from the same key and has
                    // no null results, candidate arrays or sampled fingerprints. Otherwise work
                    // starts over. An unreadable or malformed file is logged and treated the same
                    // way.
                    if (candidate?.Source == unitInvariant && candidate.Results is not null && candidate.Candidates is not null &&
                        candidate.Results.Values.All(r => r is not null && r.Candidates is not null) &&
                        candidate.Candidates.Values.All(f => f is not null))
                        checkpoint = candidate;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                UiPerformanceTrace.Event("MEDIA_RELOCATION_CHECKPOINT_INVALID", ex.Message);
            }
            // Collects the distinct series titles of the missing episodes for the operation label.
            // It prefers the title of the series' own "tv" row without an episode number, and
            // otherwise derives a title from the episode title.
            var seriesTitles = absent
                .Select(e => byPath.GetValueOrDefault(e.Path))
                .Where(m => m?.SeriesTmdbId is > 0)
                .Select(m => data.Metadata.FirstOrDefault(s => s.TmdbId == m!.SeriesTmdbId && s.MediaType == "tv" && !s.EpisodeNumber.HasValue)?.Title
                              ?? EpisodeTitleResolver.SeriesTitle(m!.Title))
                .Distinct()
                .ToArray();
            // La clé reste stable d'une session à l'autre pour rejouer le checkpoint d'une même racine.
            // Son contenu est figé au démarrage : un changement de base, de racines ou d'empreintes produit un travail distinct.
            var libraryOperation = Scheduler.BeginOperation(
                "file-reconciliation:" + libraryKey + ":" + unitInvariant[..16],
                "health.files.reconciliation",
                "Réconciliation des fichiers — " + (seriesTitles.Length == 1 ? seriesTitles[0] : library.Name),
                BackgroundWorkPriority.Maintenance,
                null, null, null, null,
                false,
                null,
                null,
                false,
                true,
                BackgroundTaskElementResolver.Library(libraryKey, library.Name));
            libraryOperation.SetCheckpointAvailable(true);
            // The scope is disposed at the end of each library's iteration.
            using var libraryScope = libraryOperation.EnterScope();
            try
            {
                foreach (var entity in absent)
            {
                token.ThrowIfCancellationRequested();
                // Entries already resolved in the checkpoint are skipped, so an interrupted run
                // resumes where it stopped.
                if (checkpoint.Results.ContainsKey(entity.MediaId)) continue;
                var fingerprint = fingerprints.GetValueOrDefault(entity.MediaId);
                var baseline = baselines.GetValueOrDefault(entity.MediaId);
                // The size comes from the stored fingerprint, otherwise from the baseline's file
                // length; -1 means the size is unknown.
                var size = fingerprint?.Size ?? baseline?.FileLength ?? -1;
                var metadata = byPath.GetValueOrDefault(entity.Path);
                // With an unknown size, the only candidates are present files mapped to the same
                // series, and none at all if the entry has no series. With a known size such as
                // 734,003,200, only files of exactly that size are examined.
                var paths = size < 0
                    ? present.Where(p => metadata?.SeriesTmdbId is > 0 && byPath.GetValueOrDefault(p)?.SeriesTmdbId == metadata.SeriesTmdbId).ToList()
                    : bySize.GetValueOrDefault(size) ?? [];
                var candidates = new List<FileRelocationCandidate>();
                foreach (var path in paths)
                {
                    token.ThrowIfCancellationRequested();
                    var actual = candidateFingerprints.GetValueOrDefault(path);
                    if (actual is null) continue;
                    var candidate = byPath.GetValueOrDefault(path);
                    var reasons = new List<string>();
                    // Confidence stays "Ambiguë" unless one of the fingerprint checks below raises
                    // it to "Certaine".
                    var confidence = "Ambiguë";
                    if (size >= 0 && actual.Size == size) reasons.Add("Même taille");
                    if (fingerprint?.PhysicalId.Length > 0 && fingerprint.PhysicalId == actual.PhysicalId) reasons.Add("Même identité physique Windows");
                    // Creation time is compared with the stored fingerprint's value, or with the
                    // baseline's value when there is no fingerprint.
                    if (actual.CreatedTicks == (fingerprint?.CreatedTicks ?? baseline?.CreationTicks)) reasons.Add("Même date de création");
                    var seriesMatch = metadata?.SeriesTmdbId is > 0 && metadata.SeriesTmdbId == candidate?.SeriesTmdbId;
                    if (seriesMatch) reasons.Add("Même série locale associée");
                    if (metadata?.TmdbId > 0 && metadata.TmdbId == candidate?.TmdbId && metadata.MediaType == candidate?.MediaType) reasons.Add("Même association TMDB");
                    if (metadata?.EpisodeNumber is not null && metadata.EpisodeNumber == candidate?.EpisodeNumber && metadata.SeasonNumber == candidate.SeasonNumber) reasons.Add("Même épisode associé");
                    if (!string.IsNullOrWhiteSpace(metadata?.Title) && metadata.Title.Equals(candidate?.Title, StringComparison.OrdinalIgnoreCase)) reasons.Add("Même titre local");
                    var durationMs = progression.GetValueOrDefault(entity.Path);
                    var candidateDuration = progression.GetValueOrDefault(path);
                    // Durations match within one second: 2,700,400 ms against 2,701,200 ms differ
                    // by 800 and count; a gap of 1,500 ms does not.
                    if (durationMs > 0 && candidateDuration > 0 && Math.Abs(durationMs - candidateDuration) <= 1000) reasons.Add("Même durée locale");
                    // Une cohérence par nom ou par série est un indice fort si une ancienne empreinte existe,
                    // mais elle ne suffit jamais à établir une certitude.
                    var conflict = metadata is not null && candidate is not null &&
                        ((metadata.TmdbId > 0 && candidate.TmdbId > 0 && !(metadata.TmdbId == candidate.TmdbId && metadata.MediaType == candidate.MediaType)) ||
                         (metadata.SeriesTmdbId > 0 && candidate.SeriesTmdbId > 0 && metadata.SeriesTmdbId != candidate.SeriesTmdbId) ||
                         (metadata.EpisodeNumber is not null && candidate.EpisodeNumber is not null &&
                          !(metadata.EpisodeNumber == candidate.EpisodeNumber && metadata.SeasonNumber == candidate.SeasonNumber)));
                    // When a sample hash was stored, each candidate is sampled once and cached in
                    // the checkpoint, so a resumed run does not read the file again. A differing
                    // sample removes the candidate entirely. If sampling fails, the candidate
                    // stays with its cheaper reasons but cannot become certain.
                    if (fingerprint?.SampleHash.Length > 0)
                    {
                        if (!checkpoint.Candidates.TryGetValue(path, out var sampled))
                        {
                            sampled = MediaFileFingerprint.Capture(path, true, token);
                            if (sampled is not null) checkpoint.Candidates[path] = sampled;
                        }
                        if (sampled is not null && fingerprint.SampleHash == sampled.SampleHash &&
                            fingerprint.Size == sampled.Size)
                        {
                            reasons.Add("Empreinte des portions identique (SHA-256)");
                            // A matching sample alone is not enough; the candidate must also be
                            // free of conflict and pass `ReliableRelocationMatch` on the sampled
                            // capture.
                            if (!conflict && fingerprint.ReliableRelocationMatch(sampled)) confidence = "Certaine";
                        }
                        else if (sampled is not null) continue;
                    }
                    else if (!conflict && fingerprint?.ReliableRelocationMatch(actual) == true)
                    {
                        // Without a stored sample hash, certainty relies on
                        // `ReliableRelocationMatch` against the unsampled capture.
                        confidence = "Certaine";
                        reasons.Add("Identité physique, taille et horodatages inchangés");
                    }
                    // A conflict means both sides carry a TMDB id that differs or has a different
                    // media type, different series ids, or a different season or episode. The
                    // candidate is still listed, but it is never certain.
                    if (conflict) reasons.Add("Association actuelle différente — validation manuelle nécessaire");
                    // A candidate with no reasons at all is not recorded.
                    if (reasons.Count > 0)
                    {
                        // Un signal isolé ne démontre pas qu'un fichier rebâti est le même.
                        if (reasons.Count == 1) reasons.Add("Indice insuffisant pour une relocalisation automatique");
                        // The stored fingerprint is the sampled one when it exists, otherwise the
                        // unsampled capture.
                        candidates.Add(new FileRelocationCandidate(path,
                            confidence, string.Join(" · ", reasons), actual.Size,
                            candidateDuration, candidate?.Title ?? Path.GetFileName(path), candidate?.SeasonNumber,
                            candidate?.EpisodeNumber, checkpoint.Candidates.GetValueOrDefault(path) ?? actual));
                    }
                }
                // The completeness flag recorded here reflects the search state of this library at
                // this point.
                checkpoint.Results[entity.MediaId] = new FileRelocationResult(entity.MediaId,
                    entity.Path, [.. candidates], searchIncomplete, false);
                UiPerformanceTrace.Event("MEDIA_RELOCATION_MATCHES", $"media={entity.MediaId} library={library.Name} candidates={candidates.Count} certain={candidates.Count(m => m.Confidence == "Certaine")} source=local-fingerprint-and-repository");
                // The checkpoint is saved after every entry, so an interruption loses at most the
                // entry in progress.
                WriteAtomically(checkpointPath, JsonSerializer.Serialize(checkpoint));
                // In the progress text, an entry with exactly one candidate counts as a match
                // whatever its confidence.
                libraryOperation.Report($"{candidateFingerprints.Count:N0} candidats · {checkpoint.Results.Values.Count(r => r.Candidates.Length == 1):N0} correspondances · {checkpoint.Results.Values.Count(r => r.Candidates.Length > 1):N0} ambiguës · {checkpoint.Results.Values.Count(r => r.Candidates.Length == 0):N0} non retrouvés", checkpoint.Results.Count, absent.Length, null);
            }
            foreach (var (mediaId, result) in checkpoint.Results)
            {
                // The same MediaId can be missing from several libraries. Its results are then
                // merged: candidates are joined by path and incompleteness is combined with OR.
                results[mediaId] = results.TryGetValue(mediaId, out var existing)
                    ? result with { Candidates = existing.Candidates.Concat(result.Candidates).DistinctBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToArray(), SearchIncomplete = existing.SearchIncomplete || result.SearchIncomplete }
                    : result;
            }
                libraryOperation.Complete();
            }
            catch (OperationCanceledException)
            {
                // The checkpoint file stays on disk, and a rerun with the same key resumes from
                // it.
                libraryOperation.Interrupted();
                throw;
            }
            catch (Exception ex)
            {
                libraryOperation.Fail(ex.Message);
                throw;
            }
        }
        // Counts how many distinct missing entries claim each certain target. If two entries are
        // both certain about the same file, the count is 2 and neither is moved.
        var globalTargetCounts = results.Values
            .SelectMany(r => r.Candidates.Where(c => c.Confidence == "Certaine").Select(c => (c.Path, r.MediaId)))
            .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.MediaId).Distinct().Count(), StringComparer.OrdinalIgnoreCase);
        var relocations = new List<CatalogueFileTarget>();
        foreach (var result in results.Values.ToArray())
        {
            token.ThrowIfCancellationRequested();
            // Results from an incomplete search are never relocated automatically.
            if (result.SearchIncomplete) continue;
            var certain = result.Candidates.Where(c => c.Confidence == "Certaine").ToArray();
            // Relocation needs exactly one certain candidate, a target claimed by this entry
            // alone, and the repository's consent for that MediaId and path.
            if (certain is not [{ } target] || globalTargetCounts[target.Path] != 1 ||
                !_repository.CanRelocateTo(result.MediaId, target.Path)) continue;
            try
            {
                // The target is captured again with `true` just before applying, so a file that
                // changed after scoring is rejected.
                var actual = MediaFileFingerprint.Capture(target.Path, true, token);
                if (actual is null || !fingerprints[result.MediaId].ReliableRelocationMatch(actual)) continue;
                // Un nouvel identifiant fonctionnel concurrent doit toujours demeurer visible.
                if ((entitiesBySize.GetValueOrDefault(actual.Size) ?? []).Any(entity =>
                        entity.MediaId != result.MediaId &&
                        fingerprints[entity.MediaId].ReliableRelocationMatch(actual))) continue;
                // Collected relocations are applied together after the loop.
                relocations.Add(new CatalogueFileTarget(result.MediaId, result.OldPath, target.Path, actual));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException)
            {
                // A failure here affects only this entry; the other relocations continue.
                UiPerformanceTrace.Event("MEDIA_RELOCATION_NOT_APPLIED", $"media={result.MediaId} error={ex.Message}");
            }
        }
        if (relocations.Count > 0)
        {
            try
            {
                // On success, each moved entry is flagged Relocated. If the batch throws, the
                // error is logged and none of them is flagged.
                _repository.ChangeCatalogueFiles(relocations.ToArray(), false, null, token, false);
                foreach (var item in relocations) results[item.MediaId] = results[item.MediaId] with { Relocated = true };
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException)
            {
                UiPerformanceTrace.Event("MEDIA_RELOCATION_NOT_APPLIED", $"count={relocations.Count} error={ex.Message}");
            }
        }
        // Fingerprints are stored only in deep mode; entries are examined only if they have no
        // fingerprint and their file exists.
        if (deep)
        {
            // Seuls les fichiers réellement lus par l'opération profonde construisent la référence d'empreintes.
            using var connection = QuabenorCatalogDatabase.OpenConnection();
            foreach (var entity in data.Entities.Where(e => !fingerprints.ContainsKey(e.MediaId) && File.Exists(e.Path)))
            {
                token.ThrowIfCancellationRequested();
                Scheduler.ReportCurrentWork("Mémorisation des empreintes locales — " + Path.GetFileName(entity.Path), null, null, "éléments", "");
                var fingerprint = MediaFileFingerprint.Capture(entity.Path, true, token);
                if (fingerprint is null) continue;
                // Each entry gets its own transaction. The fingerprint is stored only if the
                // catalogue still holds the same path for that MediaId, so a path changed
                // meanwhile does not receive another file's fingerprint.
                using var transaction = connection.BeginTransaction();
                using var check = connection.CreateCommand();
                check.Transaction = transaction;
                check.CommandText = "SELECT file_path FROM media_entities WHERE media_id=$id";
                check.Parameters.AddWithValue("$id", entity.MediaId);
                if (string.Equals(check.ExecuteScalar() as string, entity.Path, StringComparison.OrdinalIgnoreCase))
                    MediaFileFingerprint.Store(connection, transaction, entity.MediaId, fingerprint);
                transaction.Commit();
            }
        }
        return results;
    }
}
