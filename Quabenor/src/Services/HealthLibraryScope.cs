/*
 * Narrows a health repository snapshot to the media libraries that currently exist, and reports
 * every internal path reference that maps to none of them as an orphan issue. Build first maps
 * paths to current library keys, using library files, baselines, baselines shared by media id
 * through alias chains, and matches against each library's folder and file roots. Entities,
 * metadata, cast, playlists and progress are then filtered by that path map, or by media ids whose
 * alias chain reaches a scoped entity. Referenced paths left unmapped become orange issues keyed
 * by a SHA-256 hash. Normalize turns roots and references into fully qualified paths with no
 * trailing separator, or an empty string.
 */
using FusePlayer.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>Dernière couche de scope appliquée après le payload API/export.</summary>
internal sealed class HealthLibraryScope
{
    /// <summary>
    /// Copy of the source snapshot in which each collection has been replaced by its scoped
    /// version.
    /// </summary>
    internal required HealthRepositorySnapshot Data { get; init; }
    /// <summary>
    /// One issue per referenced path that maps to no current library, except paths referenced only
    /// by playlist rows whose media id leads to a scoped entity.
    /// </summary>
    internal required IReadOnlyList<QuabenorHealthIssue> Orphans { get; init; }

    internal static HealthLibraryScope Build(
        HealthRepositorySnapshot source,
        IReadOnlyList<MediaLibraryData> libraries,
        CancellationToken token)
    {
        // If two libraries produce the same key ignoring case, only the first is kept, and its
        // folders and files are the only roots used for that key.
        var current = libraries.GroupBy(LibraryIndexStore.GetLibraryKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Path to the set of current library keys; a row's path being present here is what keeps
        // most rows in scope.
        var paths = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void Add(string path, string key)
        {
            // Blank paths and keys of libraries not in the current list are ignored, so keys of
            // closed libraries never enter the map.
            if (string.IsNullOrWhiteSpace(path) || !current.ContainsKey(key)) return;
            if (!paths.TryGetValue(path, out var keys)) paths[path] = keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keys.Add(key);
        }

        // Les baselines sont la mémoire de chemin multi-bibliothèque.
        foreach (var file in source.LibraryFiles) Add(file.Path, file.LibraryKey);
        foreach (var baseline in source.Baselines) Add(baseline.Path, baseline.LibraryKey);

        // OldMediaId values must be unique ignoring case, because ToDictionary throws on a
        // repeated key.
        var aliases = source.Aliases.ToDictionary(row => row.OldMediaId, row => row.MediaId, StringComparer.OrdinalIgnoreCase);
        // Follows the alias chain to its last id. For example, A→B and B→C give C for A, and an id
        // with no alias comes back unchanged. A cycle such as A→B, B→A fails the visited check on
        // A and gives "".
        string Resolve(string id)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (aliases.TryGetValue(id, out var next))
            {
                if (!visited.Add(id)) return "";
                id = next;
            }
            return id;
        }

        // Une seule passe bornée sur les baselines par média actif au lieu d’un rescan par entité.
        var baselineKeysByMedia = source.Baselines
            .Where(row => current.ContainsKey(row.LibraryKey) && row.MediaId.Length > 0)
            .GroupBy(row => Resolve(row.MediaId), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0)
            .ToDictionary(group => group.Key, group => group.Select(row => row.LibraryKey).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
        // An entity inherits the library keys recorded by any baseline of the same resolved media,
        // so its current path stays in scope even if it differs from the baseline path.
        foreach (var item in source.Entities)
            foreach (var key in baselineKeysByMedia.GetValueOrDefault(Resolve(item.MediaId)) ?? Array.Empty<string>())
                Add(item.Path, key);

        // Root entries that are relative or rejected by the path API normalize to "" and are
        // dropped. Folder marks the roots whose descendants also count as members.
        var roots = current.SelectMany(pair =>
            (pair.Value.Folders ?? []).Select(path => (Path: Normalize(path), Key: pair.Key, Folder: true))
            .Concat((pair.Value.Files ?? []).Select(path => (Path: Normalize(path), Key: pair.Key, Folder: false))))
            .Where(root => root.Path.Length > 0).ToArray();
        // Referenced path to the set of reason labels naming the tables it came from; every orphan
        // candidate comes from this map.
        var references = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void Reference(string path, string reason)
        {
            // The "http" prefix test also excludes "https" addresses, so remote items never become
            // references.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            if (!references.TryGetValue(path, out var reasons)) references[path] = reasons = [];
            reasons.Add(reason);
        }
        foreach (var item in source.Entities) Reference(item.Path, "Identité média persistante");
        foreach (var item in source.Metadata) Reference(item.Path, "Métadonnées locales");
        foreach (var item in source.LibraryFiles) Reference(item.Path, "Ancien index de médiathèque");
        foreach (var item in source.Baselines) Reference(item.Path, "Historique d’identité / de chemin");
        foreach (var item in source.Progress) Reference(item.Path, "Progression persistante");
        foreach (var item in source.Cast) Reference(item.Path, "Relation média / acteur");
        foreach (var item in source.PlaylistMedia) Reference(item.Path, "Relation de playlist");
        foreach (var reference in references.Keys)
        {
            // Cancellation is checked once per reference, before its scan over all roots.
            token.ThrowIfCancellationRequested();
            // Une médiathèque mémorise un fichier externe comme élément de premier niveau, tandis qu’une
            // configuration peut référencer plus profondément le même répertoire. La racine elle-même, propre au
            // chemin ou enfant d’un dossier racine, est donc valide dans les deux cas.
            var normalizedReference = Normalize(reference);
            // A relative reference is never matched against roots, though earlier steps may
            // already have placed it in the path map.
            if (normalizedReference.Length == 0) continue;
            foreach (var root in roots)
                if (normalizedReference.Equals(root.Path, StringComparison.OrdinalIgnoreCase) ||
                    (root.Folder && normalizedReference.StartsWith(root.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)))
                    Add(reference, root.Key);
        }
        var scopedEntities = source.Entities.Where(row => paths.ContainsKey(row.Path)).ToArray();
        // Media ids of the scoped entities; ResolvesToScopedMedia tests alias chains against this
        // set.
        var ids = scopedEntities.Select(row => row.MediaId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unlike Resolve, every id along the chain is tested, including the starting one, so an
        // intermediate scoped id is enough. The walk stops on a blank id, an id with no alias, or
        // a revisited id.
        bool ResolvesToScopedMedia(string id)
        {
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(id) && visited.Add(id))
            {
                if (ids.Contains(id)) return true;
                id = aliases.GetValueOrDefault(id);
            }
            return false;
        }
        var scopedPlaylistMedia = source.PlaylistMedia.Where(row => paths.ContainsKey(row.Path) || ResolvesToScopedMedia(row.MediaId)).ToArray();
        // Paths of playlist rows kept because of their media id. The orphan loop uses it to skip
        // playlist-only references.
        var directPlaylistPaths = scopedPlaylistMedia.Where(row => ResolvesToScopedMedia(row.MediaId)).Select(row => row.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Starts from playlists that still hold scoped media. The loop below adds playlists tied
        // by name to a current library.
        var playlistIds = scopedPlaylistMedia.Select(row => row.PlaylistId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var libraryNames = current.Values.Select(library => library.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var playlistNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var playlistLibraries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in source.Playlists)
        {
            try
            {
                var payload = JsonSerializer.Deserialize<CustomPlaylistData>(row.Payload);
                if (payload is null) continue;
                // The name is stored before the library check, so the orphan details can name
                // playlists that are out of scope.
                playlistNames[row.Id] = payload.Name;
                if (!string.IsNullOrWhiteSpace(payload.LibraryName)) playlistLibraries[row.Id] = payload.LibraryName;
                if (libraryNames.Contains(payload.LibraryName ?? "")) playlistIds.Add(row.Id);
            }
            // Un payload de playlist corrompu n’est pas une médiathèque absente : on conserve l’entrée.
            catch (JsonException) { playlistIds.Add(row.Id); }
        }
        var scopedMetadata = source.Metadata.Where(row => paths.ContainsKey(row.Path)).ToArray();
        var scopedCast = source.Cast.Where(row => paths.ContainsKey(row.Path)).ToArray();
        // People and their sources are kept only if they appear in a scoped cast row.
        var people = scopedCast.Select(row => row.PersonId).ToHashSet();
        // This lookup and the ones after it are built from the full, unscoped source, because they
        // only describe orphans. Where several rows share a path, the first one wins.
        var metaByPath = source.Entities.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var titleByPath = source.Metadata.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Title, StringComparer.OrdinalIgnoreCase);
        // Keys of closed libraries per path. They decide the orphan category and are listed in its
        // details.
        var libraryKeysByPath = source.LibraryFiles.Concat(source.Baselines.Select(row => new HealthLibraryFile(row.LibraryKey, row.Path)))
            .Where(row => !current.ContainsKey(row.LibraryKey))
            .GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(row => row.LibraryKey).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
        // Playlists that are unknown or have a payload that could not be read show as "Playlist
        // non disponible".
        var playlistNamesByPath = source.PlaylistMedia.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(row => playlistNames.GetValueOrDefault(row.PlaylistId, "Playlist non disponible")).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
        // Keeps only library names from playlist payloads that no current library carries.
        var playlistLibrariesByPath = source.PlaylistMedia.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(row => playlistLibraries.GetValueOrDefault(row.PlaylistId, "")).Where(name => name.Length > 0 && !libraryNames.Contains(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);
        // Candidate media ids per path from baselines, progress and playlist rows; empty ids are
        // dropped.
        var mediaIdsByPath = source.Baselines.Select(row => (Path: row.Path, MediaId: row.MediaId))
            .Concat(source.Progress.Select(row => (Path: row.Path, MediaId: row.MediaId ?? "")))
            .Concat(source.PlaylistMedia.Select(row => (Path: row.Path, MediaId: row.MediaId ?? "")))
            .Where(row => row.MediaId.Length > 0)
            .GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(row => row.MediaId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);
        var orphans = new List<QuabenorHealthIssue>();
        foreach (var pair in references.Where(pair => !paths.ContainsKey(pair.Key)))
        {
            token.ThrowIfCancellationRequested();
            // A path referenced only by a playlist row that is still in scope through its media id
            // is not reported.
            if (pair.Value.Count == 1 && pair.Value.Contains("Relation de playlist") && directPlaylistPaths.Contains(pair.Key)) continue;
            var candidates = mediaIdsByPath.GetValueOrDefault(pair.Key) ?? Array.Empty<string>();
            // The entity's media id takes priority. Otherwise the single candidate is used, and
            // two or more candidates give "", because there is no way to choose between them.
            var id = metaByPath.GetValueOrDefault(pair.Key)?.MediaId ?? (candidates.Length == 1 ? candidates[0] : "");
            var title = titleByPath.GetValueOrDefault(pair.Key);
            // The same id and path always hash to the same 64-character uppercase hex id, so the
            // issue keeps its identity from one run to the next.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("health-library-orphan|" + id + "|" + pair.Key)));
            var message = string.IsNullOrWhiteSpace(title) ? "Ancienne entrée persistante" : title;
            // The issue goes under Baselines when a closed library once indexed the path, and
            // under LibraryRegistry otherwise.
            orphans.Add(new QuabenorHealthIssue(hash, "library-reference-orphan",
                libraryKeysByPath.ContainsKey(pair.Key) ? QuabenorHealthCategory.Baselines : QuabenorHealthCategory.LibraryRegistry,
                QuabenorHealthSeverity.Orange, "Référence orpheline — aucune médiathèque associée",
                "Cette référence interne n’appartient à aucune médiathèque actuelle. Le fichier ou dossier externe n’a pas été inspecté.\n" + "Origine : " + string.Join(", ", pair.Value)
                    + (playlistLibrariesByPath.TryGetValue(pair.Key, out var historyNames) && historyNames.Length > 0 ? "\nAncienne médiathèque : " + string.Join(", ", historyNames) : "")
                    + (playlistNamesByPath.TryGetValue(pair.Key, out var value) ? "\nPlaylists enregistrées : " + string.Join(", ", value) : ""),
                id, pair.Key, "", "", "", string.IsNullOrWhiteSpace(title) ? "Ancienne référence du catalogue" : title, "", "",
                (libraryKeysByPath.TryGetValue(pair.Key, out var closedLibraryNames) ? "Anciens index de médiathèque : " + string.Join(", ", closedLibraryNames) : "")
                    + (candidates.Length > 0 ? "\nMedia ID enregistrés : " + string.Join(", ", candidates) : ""),
                null, message, null, "", "", null, "", null, default, "", "", null, false, null, ""));
        }

        // LibraryFiles is rebuilt as one row per path and current key, so paths gained through
        // roots or media ids appear as well. Each baseline is repeated once for each key mapped to
        // its path, and baselines on unmapped paths are dropped. Progress follows the same path or
        // media-id rule as playlist rows.
        return new HealthLibraryScope
        {
            Orphans = orphans,
            Data = source with
            {
                Entities = scopedEntities,
                Metadata = scopedMetadata,
                LibraryFiles = paths.SelectMany(pair => pair.Value.Select(key => new HealthLibraryFile(key, pair.Key))).ToArray(),
                // Un même chemin peut appartenir à plusieurs médiathèques : on ne perd pas les baselines
                // des autres instances de cette médiathèque lors du scope. `Distinct` évite les doublons.
                Baselines = source.Baselines.SelectMany(row => paths.TryGetValue(row.Path, out var keys) ? keys.Select(key => row with { LibraryKey = key }) : Array.Empty<HealthBaseline>()).Distinct().ToArray(),
                Playlists = source.Playlists.Where(row => playlistIds.Contains(row.Id)).ToArray(),
                PlaylistMedia = scopedPlaylistMedia,
                Cast = scopedCast,
                People = source.People.Where(row => people.Contains(row.PersonId)).ToArray(),
                // Les sources d’acteurs suivent les mêmes personnes scopées qui subsistent dans People.
                // Un PersonId inconnu du scope ne doit pas apparaître comme anomalie sur une autre base.
                PersonSources = (source.PersonSources ?? []).Where(row => people.Contains(row.PersonId)).ToArray(),
                Progress = source.Progress.Where(row => paths.ContainsKey(row.Path) || ResolvesToScopedMedia(row.MediaId)).ToArray()
            }
        };
    }

    /// <summary>
    /// Returns "" for blank or relative paths, and for paths the path API rejects. Otherwise it
    /// returns the full path without trailing separators: C:\Media\..\Films\ becomes C:\Films. On
    /// Windows, C:\ becomes C:, and the separator appended in the root test still lets its
    /// descendants match.
    /// </summary>
    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            return Path.IsPathFullyQualified(path) ? Path.GetFullPath(path).TrimEnd('\\', '/') : "";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "";
        }
    }
}
