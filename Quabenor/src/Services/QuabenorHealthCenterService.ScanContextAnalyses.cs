/*
 * Runs the health scan's analysis passes over a loaded snapshot. The passes cover TMDB
 * associations, playlists, cast credits, metadata payloads and images, the actor image cache and
 * duplicate groups. Each pass reads the scan context's shared state: `data`, `libraries`, the
 * lookup dictionaries keyed by path or Media ID, the cancellation token and the journal. Each pass
 * appends `QuabenorHealthIssue` records to the shared `issues` list, and `AnalyzePlaylists` also
 * fills `playlistLabels`. Per-row work is wrapped in journal units keyed by path, and rows whose
 * unit reports a cached result are skipped. Several loops call the scheduler's `YieldToPlayback`
 * between items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FusePlayer.Services;

/// <summary>
/// Détecte les erreurs de crédits, d’inventaire et de cache sans modifier les données persistées.
/// </summary>
internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class ScanContext
    {
        /// <summary>
        /// Adds the media source diagnostics first, then looks for a Media ID whose baselines point
        /// at more than one TMDB id, then checks each metadata row for a missing association and
        /// for episode numbering and title problems.
        /// </summary>
        internal void AnalyzeAssociations()
        {
            issues.AddRange(BuildMediaSourceDiagnostics(data, cancellationToken, journal));
            foreach (var baselines in baselineById.Values)
            {
                // A baseline whose path has no metadata, or whose TMDB id is 0, maps to 0 and is
                // dropped. For example, paths resolving to 550, 550 and 0 give [550], so no issue
                // is raised, while 550 and 680 give [550, 680].
                var tmdbIds = baselines
                    .Select(item => metadataByPath.GetValueOrDefault(item.Path)?.TmdbId ?? 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();
                if (tmdbIds.Length > 1)
                {
                    // The issue is reported once per Media ID group, under the Media ID of the
                    // group's first baseline, and lists every distinct id found.
                    AddIssue("identity-multiple-tmdb", QuabenorHealthCategory.Associations, QuabenorHealthSeverity.Critical, "Plusieurs associations TMDB pour un Media ID", "Identifiants constatés : " + string.Join(", ", tmdbIds), baselines[0].MediaId, "", "", "", "", null, null, "", "", null);
                }
            }
            foreach (var metadata in data.Metadata)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The unit key is the metadata path, and the fingerprint holds the diagnostics
                // version and the whole row, so any change to either makes the row be analysed
                // again. The work total is twice the metadata count.
                using (var unit = journal.Unit("metadata:" + metadata.Path, new { ActionableDiagnosticsVersion, metadata }, issues, data.Metadata.Count * 2))
                {
                    if (unit.IsCached)
                    {
                        continue;
                    }
                    // An empty Media ID is used when no catalogue entity is known at this path.
                    var mediaId = entitiesByPath.GetValueOrDefault(metadata.Path)?.MediaId ?? "";
                    // A null `SeriesTmdbId` counts as 0, so the issue appears only when neither
                    // the media's own id nor a series id is positive.
                    if (metadata.TmdbId <= 0 && metadata.SeriesTmdbId.GetValueOrDefault() <= 0)
                    {
                        AddIssue("tmdb-unassociated", QuabenorHealthCategory.Associations, QuabenorHealthSeverity.Information, "Association TMDB absente", "Aucun identifiant TMDB n’est enregistré pour ce média.", mediaId, metadata.Path, "", "", "", null, null, "", "", null);
                    }
                    // A row with neither a season nor an episode number is not treated as an
                    // episode, so the episode checks below are skipped for it.
                    if (metadata.EpisodeNumber is null && metadata.SeasonNumber is null)
                    {
                        continue;
                    }
                    // The comparisons are lifted over nullable values, so a missing number never
                    // counts as negative. Season 1 with no episode number raises nothing, while
                    // episode -1 raises the warning.
                    if (metadata.EpisodeNumber < 0 || metadata.SeasonNumber < 0)
                    {
                        AddIssue("episode-number-invalid", QuabenorHealthCategory.SeriesEpisodes, QuabenorHealthSeverity.Warning, "Numéro de saison ou d’épisode invalide", $"Saison {metadata.SeasonNumber}, épisode {metadata.EpisodeNumber}.", mediaId, metadata.Path, "", "", "", null, null, "", "", null);
                    }
                    // The title check applies only to episode rows, meaning ones whose own TMDB id
                    // differs from a positive series id. The title counts as missing when it is
                    // blank or, once trimmed, equals "Épisode N" for its own episode number,
                    // compared case-insensitively. For episode 3, a title of " épisode 3 "
                    // matches.
                    if (metadata.TmdbId > 0
                        && metadata.SeriesTmdbId > 0
                        && metadata.TmdbId != metadata.SeriesTmdbId
                        && (string.IsNullOrWhiteSpace(metadata.Title)
                            || metadata.Title.Trim().Equals($"Épisode {metadata.EpisodeNumber}", StringComparison.OrdinalIgnoreCase)))
                    {
                        AddIssue("episode-title-missing", QuabenorHealthCategory.SeriesEpisodes, QuabenorHealthSeverity.Warning, "Titre d’épisode absent", "Le titre local est vide ou seulement générique.", mediaId, metadata.Path, "", "", "", null, null, "", "", null);
                    }
                }
            }
        }

        /// <summary>
        /// Parses every playlist payload to check where it is attached, then checks each
        /// playlist–media relation against the playlist ids, the catalogue entities, the identity
        /// history and the stored path.
        /// </summary>
        internal void AnalyzePlaylists()
        {
            // Playlist ids are compared case-insensitively, and this set is what marks a relation
            // as orphaned below.
            var playlistIds = data.Playlists.Select(playlist => playlist.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var libraryNames = libraries.Select(library => library.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var playlist in data.Playlists)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CustomPlaylistData payload;
                try
                {
                    // A malformed payload raises `JsonException`, which is reported as a critical
                    // issue. A payload that deserialises to null is skipped without any issue.
                    payload = JsonSerializer.Deserialize<CustomPlaylistData>(playlist.Payload);
                }
                catch (JsonException ex)
                {
                    AddIssue("playlist-payload-invalid", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Critical, "Playlist illisible", ex.Message, "", "", playlist.Id, "", "", null, null, "", "", null);
                    continue;
                }
                if (payload == null)
                {
                    continue;
                }
                // Records the display name under the playlist id, so a later duplicate id
                // overwrites the earlier name.
                playlistLabels[playlist.Id] = payload.Name;
                if (!payload.ShowInLibrary || string.IsNullOrWhiteSpace(payload.LibraryName))
                {
                    // Severity depends on `playlistsHidden`. When the main Playlists entry is
                    // hidden, a playlist not shown in any library becomes critical, because it may
                    // have no entry point left.
                    AddIssue("playlist-unassociated", QuabenorHealthCategory.Playlists, playlistsHidden ? QuabenorHealthSeverity.Critical : QuabenorHealthSeverity.Information, "Playlist sans médiathèque", playlistsHidden ? "L’entrée Playlists est masquée : cette playlist risque d’être inaccessible." : "La playlist reste accessible depuis l’entrée principale Playlists.", "", "", playlist.Id, "", "", null, null, "", "", null);
                }
                else if (!libraryNames.Contains(payload.LibraryName))
                {
                    // Library names are matched case-insensitively, so "Films" and "films" count
                    // as the same destination.
                    AddIssue("playlist-library-missing", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Warning, "Médiathèque de playlist inexistante", "Destination enregistrée : " + payload.LibraryName + ".", "", "", playlist.Id, "", "", null, null, "", "", null);
                }
            }
            foreach (var relation in data.PlaylistMedia)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A relation whose playlist id is not among the loaded playlists is reported and
                // not checked any further.
                if (!playlistIds.Contains(relation.PlaylistId))
                {
                    AddIssue("playlist-relation-orphan", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Warning, "Relation vers une playlist absente", "Une relation persistante n’a plus de playlist propriétaire.", relation.MediaId ?? "", relation.Path, relation.PlaylistId, "", "", null, null, "", "", null);
                    continue;
                }
                // Remote locations are skipped entirely, since the path and identity checks below
                // concern catalogue files only.
                if (IsRemoteLocation(relation.Path))
                {
                    continue;
                }
                var entity = ResolveEntity(relation.MediaId);
                // When the Media ID cannot be resolved and `IsUnresolvable` flags it, the relation
                // is reported as inconsistent rather than missing, and the path fallback is not
                // tried.
                if (entity is null && IsUnresolvable(relation.MediaId))
                {
                    AddIssue("playlist-media-identity-inconsistent", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Warning, "Identité de relation playlist incohérente", "L’identité est ambiguë ou sa migration contient une boucle. Examinez les identités avant de réassocier la relation; aucun média n’est déclaré absent.", relation.MediaId ?? "", relation.Path, relation.PlaylistId, "", "", null, null, "", "", null);
                    continue;
                }
                var evidence = "Media ID";
                // The path fallback runs only when no entity was resolved and the stored Media ID
                // is blank or unknown to `entitiesById`.
                if (entity is null && (string.IsNullOrWhiteSpace(relation.MediaId) || !entitiesById.ContainsKey(relation.MediaId)))
                {
                    // Candidates are the entities resolved from each baseline recorded at this
                    // exact path, plus the entity currently at the path, deduplicated by Media ID.
                    // Taking two is enough to tell one match from several: a single candidate is
                    // adopted, and two or more are reported as ambiguous.
                    var candidates = (baselinesByPath.GetValueOrDefault(relation.Path) ?? Array.Empty<HealthBaseline>())
                        .Select(row => ResolveEntity(row.MediaId))
                        .Append(ResolveEntity(entitiesByPath.GetValueOrDefault(relation.Path)?.MediaId))
                        .OfType<HealthMediaEntity>()
                        .DistinctBy(candidate => candidate.MediaId)
                        .Take(2)
                        .ToArray();
                    if (candidates.Length == 1)
                    {
                        entity = candidates[0];
                        // Records that the match came from the path and identity history rather
                        // than the Media ID. This wording appears in the old-path issue text.
                        evidence = "Chemin exact / historique d’identité";
                    }
                    else if (candidates.Length > 1)
                    {
                        AddIssue("playlist-media-ambiguous", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Warning, "Relation de playlist ambiguë", "Plusieurs médias du catalogue correspondent à l’historique de ce chemin. La relation doit être examinée; aucun média n’est déclaré absent ni réassocié automatiquement.", relation.MediaId ?? "", relation.Path, relation.PlaylistId, "", "", null, null, "", "", null);
                        continue;
                    }
                }
                if (entity is not null)
                {
                    // Both comparisons ignore case. When the id and the path both match, nothing
                    // is reported. When only the path differs, the relation is reported as a stale
                    // path, and when the id differs it is reported as needing reassociation.
                    var sameId = string.Equals(relation.MediaId, entity.MediaId, StringComparison.OrdinalIgnoreCase);
                    var samePath = relation.Path.Equals(entity.Path, StringComparison.OrdinalIgnoreCase);
                    if (!(sameId && samePath))
                    {
                        // The count is taken before the call so that the issue just appended can
                        // be replaced with a copy. The copy carries the stored relation Media ID
                        // as `ReferenceMediaId` and the chosen problem type. This relies on the
                        // new issue sitting at that index.
                        var index = issues.Count;
                        var problemType = sameId ? "Chemin de playlist périmé" : "Relation de playlist à réassocier";
                        // The catalogue entity's Media ID and current path are passed along with
                        // the stored path, and the stored path concatenated with the current path
                        // is passed as a further argument.
                        AddIssue("playlist-media-old-path", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Information, problemType, $"Chemin enregistré : {relation.Path}\nChemin actuel : {entity.Path}\nPreuve : {evidence}. " + "Le média existe toujours dans le catalogue. La réparation conserve le contenu de la playlist.", entity.MediaId, relation.Path, relation.PlaylistId, entity.Path, "playlist-relation", relation.Path + entity.Path, null, "", "", null);
                        issues[index] = issues[index] with { ReferenceMediaId = relation.MediaId ?? "", ProblemType = problemType };
                    }
                }
                else if (string.IsNullOrWhiteSpace(relation.MediaId) || !entitiesById.ContainsKey(relation.MediaId))
                {
                    // A relation with no resolvable entity but with metadata at its path is only
                    // informational, since the media still has a record in the catalogue.
                    if (metadataByPath.ContainsKey(relation.Path))
                    {
                        AddIssue("playlist-media-no-identity", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Information, "Média de playlist sans Media ID résolu", "La fiche persistante existe dans le catalogue, mais sa relation n’a pas encore d’identité autoritaire exploitable. Elle est conservée pour examen, pas déclarée absente.", relation.MediaId ?? "", relation.Path, relation.PlaylistId, "", "", null, null, "", "", null);
                    }
                    else if (!IsPathOutsideScope(relation.Path))
                    {
                        AddIssue("playlist-media-missing", QuabenorHealthCategory.Playlists, QuabenorHealthSeverity.Warning, "Média de playlist absent", "Aucun média du catalogue ne peut être résolu par le Media ID, les migrations d’identité ou le chemin exact enregistré. La relation est conservée; aucune suppression automatique.", relation.MediaId ?? "", relation.Path, relation.PlaylistId, "", "", null, null, "", "", null);
                    }
                }
            }
        }

        /// <summary>
        /// Checks each cast credit for a missing metadata row and for a non-positive person id.
        /// Both issues can be raised for the same credit. The actor diagnostics built elsewhere are
        /// appended afterwards.
        /// </summary>
        internal void AnalyzeCast()
        {
            foreach (var credit in data.Cast)
            {
                cancellationToken.ThrowIfCancellationRequested();
                service._scheduler.YieldToPlayback(cancellationToken);
                if (!metadataByPath.ContainsKey(credit.Path))
                {
                    // The person id is used as the reference only when positive. The concatenation
                    // of path and person id is passed as a further argument.
                    AddIssue("cast-media-orphan", QuabenorHealthCategory.Actors, QuabenorHealthSeverity.Warning, "Distribution liée à une fiche absente", "Le crédit acteur n’a plus de média correspondant.", credit.PersonId > 0 ? credit.PersonId.ToString() : "", credit.Path, "", "", "", credit.Path + credit.PersonId.ToString(), null, "", credit.Name, null);
                }
                if (credit.PersonId <= 0)
                {
                    AddIssue("cast-person-invalid", QuabenorHealthCategory.Actors, QuabenorHealthSeverity.Warning, "Acteur sans identifiant exploitable", "Le TMDB Person ID du crédit est invalide.", "", credit.Path, "", "", "", credit.Path + credit.PersonId.ToString(), null, "", credit.Name, null);
                }
            }
            issues.AddRange(BuildActorDiagnostics(data, libraries, cancellationToken, progress, journal));
        }

        /// <summary>
        /// Validates every metadata payload and its local images, groups episodes by association
        /// scope, checks each scope for conflicting series ids, and finally appends the actor
        /// integrity diagnostics.
        /// </summary>
        internal void AnalyzeMetadataAndImages()
        {
            // The work total passed to each journal unit counts both metadata rows and people.
            var workUnits = data.Metadata.Count + data.People.Count;
            var episodesByScope = new Dictionary<string, List<TmdbMediaMetadata>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in data.Metadata)
            {
                cancellationToken.ThrowIfCancellationRequested();
                service._scheduler.YieldToPlayback(cancellationToken);
                try
                {
                    // A null result is turned into a `JsonException`, so it goes through the same
                    // catch path as malformed JSON.
                    var payload = JsonSerializer.Deserialize<TmdbMediaMetadata>(row.Payload);
                    if (payload == null)
                    {
                        throw new JsonException("Fiche nulle.");
                    }
                    // Episodes are grouped before the cache check. This means rows whose journal
                    // unit is cached still take part in the scope check further down.
                    if (payload.EpisodeNumber >= 0 && !string.IsNullOrWhiteSpace(payload.AssociationScope))
                    {
                        if (!episodesByScope.TryGetValue(payload.AssociationScope, out var episodes))
                        {
                            episodesByScope[payload.AssociationScope] = episodes = new List<TmdbMediaMetadata>();
                        }
                        episodes.Add(payload);
                    }
                    // The fingerprint includes an `AssetStamp` for each of the three local image
                    // paths, so a change in any of those stamps makes the row be analysed again
                    // even when the row itself is unchanged.
                    using (var unit = journal.Unit("image:" + row.Path, new
                    {
                        ActionableDiagnosticsVersion,
                        row,
                        Poster = AssetStamp(payload.PosterLocalPath, "poster"),
                        Backdrop = AssetStamp(payload.BackdropLocalPath, "backdrop"),
                        Still = AssetStamp(payload.EpisodeStillLocalPath, "poster")
                    }, issues, workUnits))
                    {
                        if (unit.IsCached)
                        {
                            continue;
                        }
                        // The payload must agree with the row's columns on the file path
                        // (case-insensitive), the TMDB id and the series TMDB id. Any disagreement
                        // is critical.
                        if (!string.Equals(payload.FilePath, row.Path, StringComparison.OrdinalIgnoreCase)
                            || payload.TmdbId != row.TmdbId
                            || payload.SeriesTmdbId != row.SeriesTmdbId)
                        {
                            AddIssue("tmdb-payload-conflict", QuabenorHealthCategory.Associations, QuabenorHealthSeverity.Critical, "Association TMDB incohérente", $"Colonnes : {row.TmdbId}/{row.SeriesTmdbId}; fiche : {payload.TmdbId}/{payload.SeriesTmdbId}.", entitiesByPath.GetValueOrDefault(row.Path)?.MediaId ?? "", row.Path, "", "", "", null, null, "", "", null);
                        }
                        // Each image is inspected only when `SourceData` does not mark that kind
                        // of asset as unavailable.
                        if (!SourceData.IsUnavailable(payload.SourceData, "Poster"))
                        {
                            AddImageIssue(payload.PosterLocalPath, "affiche", row.Path);
                        }
                        if (!SourceData.IsUnavailable(payload.SourceData, "Backdrop"))
                        {
                            AddImageIssue(payload.BackdropLocalPath, "fond", row.Path);
                        }
                        if (!SourceData.IsUnavailable(payload.SourceData, "EpisodeStill"))
                        {
                            AddImageIssue(payload.EpisodeStillLocalPath, "image d’épisode", row.Path);
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    AddIssue("media-payload-invalid", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Warning, "Fiche média illisible", ex.Message, "", row.Path, "", "", "", null, null, "", "", null);
                }
            }
            // For each scope, the distinct positive series ids are collected. For example,
            // episodes with 1399, 1399 and no series id give [1399], so no issue is raised, while
            // 1399 and 1400 give a warning.
            foreach (var (associationScope, episodes) in episodesByScope)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var seriesIds = episodes
                    .Select(episode => episode.SeriesTmdbId ?? 0)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();
                if (seriesIds.Length > 1)
                {
                    // The ids are sorted before being joined into the key argument, so the same
                    // conflict produces "1399,1400" whatever order the episodes were read in.
                    AddIssue("episode-scope-multiple-series", QuabenorHealthCategory.SeriesEpisodes, QuabenorHealthSeverity.Warning, "Une série locale pointe vers plusieurs séries TMDB", "Périmètre : " + associationScope + "\nIDs TMDB : " + string.Join(", ", seriesIds), "", associationScope, "", "", "", string.Join(',', seriesIds.Order()), null, "", "", null);
                }
            }
            issues.AddRange(BuildActorIntegrityDiagnostics(data, cancellationToken, progress, journal, () => service._scheduler.YieldToPlayback(cancellationToken)));
        }

        /// <summary>
        /// `InspectHealthImage` returns null when it has nothing to report. Only a non-null issue
        /// is appended.
        /// </summary>
        internal void AddImageIssue(string imagePath, string label, string owner)
        {
            var issue = InspectHealthImage(imagePath, label, owner);
            if (issue is not null)
            {
                issues.Add(issue);
            }
        }

        internal void AnalyzeActorCache()
        {
            // Only positive person ids from the cast credits are handed to the deduplicator.
            var personIds = data.Cast.Select(credit => credit.PersonId).Where(id => id > 0).ToHashSet();
            foreach (var duplicate in ActorArtworkCacheDeduplicator.FindConfirmedDuplicates(new TmdbMetadataStore().ImagesDirectory, cancellationToken, personIds, () => service._scheduler.YieldToPlayback(cancellationToken)))
            {
                // One issue is raised per duplicate set, located at its first path. The paths are
                // sorted case-insensitively and joined with '|' before being passed, so the value
                // does not depend on the order in which the files were found.
                AddIssue("actor-cache-duplicate", QuabenorHealthCategory.Cache, QuabenorHealthSeverity.Information, "Doublon réel du cache d’acteur", string.Join("\n", duplicate.Paths), duplicate.PersonId, duplicate.Paths[0], "", "", "", string.Join('|', duplicate.Paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)), null, "", "", null);
            }
        }

        /// <summary>
        /// Turns each duplicate group with at least two items into one issue. The group kind
        /// chooses the category, severity and problem type, and the group's items are listed in the
        /// detail text.
        /// </summary>
        internal void AnalyzeDuplicates()
        {
            var groups = DuplicateAssistantService.Analyze(data, libraries, duplicateDecisions, false, cancellationToken, () => service._scheduler.YieldToPlayback(cancellationToken))
                .Where(group => group.Items.Count > 1);
            foreach (var group in groups)
            {
                service._scheduler.YieldToPlayback(cancellationToken);
                // Library names are deduplicated with current-culture case-insensitive comparison.
                var libraryNames = group.Items
                    .SelectMany(item => item.Libraries)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                // Association conflicts go to Associations. Exact physical copies, ghosts and
                // library overlaps go to Inventory, and every other kind goes to Duplicates.
                QuabenorHealthCategory category;
                if (group.Kind == DuplicateKind.AssociationConflict)
                {
                    category = QuabenorHealthCategory.Associations;
                }
                else
                {
                    category = group.Kind is DuplicateKind.PhysicalExact or DuplicateKind.Ghost or DuplicateKind.LibraryOverlap
                        ? QuabenorHealthCategory.Inventory
                        : QuabenorHealthCategory.Duplicates;
                }
                // Only ghost entries and identity conflicts are critical. Every other kind is
                // informational.
                var severity = group.Kind is DuplicateKind.Ghost or DuplicateKind.IdentityConflict
                    ? QuabenorHealthSeverity.Critical
                    : QuabenorHealthSeverity.Information;
                // For a library overlap, the occurrence count shown is the number of distinct
                // library names, not the number of items. For example, one file in "Films" and
                // "Kids" shows 2.
                var detail = group.Evidence
                    + "\n"
                    + group.Recommendation
                    + (libraryNames.Length == 0 ? "" : "\n\nPrésent dans :\n• " + string.Join("\n• ", libraryNames))
                    + (group.Kind != DuplicateKind.LibraryOverlap ? "" : $"\nNombre d’occurrences : {libraryNames.Length}")
                    + "\n\nChemins concernés :\n"
                    + string.Join("\n", group.Items.Select(item => item.Path).Distinct());
                var firstItem = group.Items.FirstOrDefault();
                // The default arm covers `AssociationConflict` and any kind not listed above.
                var problemType = group.Kind switch
                {
                    DuplicateKind.LibraryOverlap => "Même fichier dans plusieurs médiathèques",
                    DuplicateKind.PhysicalExact => "Doublon physique exact",
                    DuplicateKind.SameWork => "Plusieurs versions d’une même œuvre",
                    DuplicateKind.Probable => "Doublon probable",
                    DuplicateKind.Ghost => "Entrée obsolète possible",
                    DuplicateKind.IdentityConflict => "Identité média incohérente",
                    _ => "Association incohérente"
                };
                // Blank Media IDs are dropped, and the rest are deduplicated case-insensitively.
                var mediaIds = group.Items
                    .Select(item => item.MediaId)
                    .Where(mediaId => !string.IsNullOrWhiteSpace(mediaId))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The issue is built directly rather than through `AddIssue`, with the group id
                // passed both as the first argument and again in the seventh position. The first
                // item's path and title are used, falling back to an empty path and the group
                // title.
                issues.Add(new QuabenorHealthIssue(
                    group.Id,
                    "duplicate-group",
                    category,
                    severity,
                    group.Title,
                    detail,
                    group.Id,
                    firstItem?.Path ?? "",
                    "",
                    "",
                    "",
                    firstItem?.Title ?? group.Title,
                    problemType,
                    "",
                    string.Join("\n", group.Items.Select(Location)),
                    libraryNames,
                    group.Title,
                    null,
                    "",
                    "",
                    null,
                    "",
                    null,
                    default,
                    "",
                    "",
                    mediaIds,
                    false,
                    null,
                    ""));
            }
        }
    }
}
