/*
 * DiagnosticContext indexes one health snapshot and the current library list into case-insensitive
 * lookup tables at construction, then answers questions about health issues from those tables
 * alone. LibrariesFor, PathFor and AssociationFor turn paths and media IDs into library names and
 * readable labels. Enrich combines them to fill in an issue's libraries, association text, person,
 * actor name and technical details. RevalidateIssue re-checks a stored issue against the file
 * system and current cast rows before enriching it. Actor issues and person evidence are memoized
 * per context, so results reflect the snapshot the context was built from.
 */
namespace FusePlayer.Services;

// Agrège les lignes brutes en problèmes actionnables sans relier l'interface au matériel SQL.
internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class DiagnosticContext
    {
        /// <summary>
        /// Maps playlist ID to its stored name and the playlist's LibraryName, which is held in the
        /// Language slot and later matched against library names.
        /// </summary>
        private readonly Dictionary<string, (string Name, string Language)> _playlists = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null value is cached too, so a person without cast rows is not looked up again.
        /// </summary>
        private readonly Dictionary<int, QuabenorHealthIssue?> _actorIssues = [];
        /// <summary>
        /// Keyed by person and language together, so the same person gets one evidence projection
        /// per language.
        /// </summary>
        private readonly Dictionary<(int, string), Dictionary<string, FusePlayer.Models.SourceDataEvidence>> _personEvidence = [];
        private readonly Dictionary<string, QuabenorHealthIssue> _validated = new(StringComparer.Ordinal);

        internal DiagnosticContext(HealthRepositorySnapshot data, IReadOnlyList<FusePlayer.Models.MediaLibraryData> libraries)
        {
            _source = data;
            // A null PersonSources list is treated as empty.
            _sourceEvidenceRows = (data.PersonSources ?? []).GroupBy(row => row.PersonId).ToDictionary(group => group.Key, group => group.ToArray());
            // Maps library key to library name; when several libraries share a key, the first
            // one's name wins.
            var names = libraries.GroupBy(LibraryIndexStore.GetLibraryKey, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First().Name, StringComparer.OrdinalIgnoreCase);
            // Its keys are the known library names; Enrich uses them as the filter for which names
            // may appear on an issue.
            LibraryLanguages = libraries.GroupBy(library => library.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => TmdbMetadataService.ResolveLanguage(group.First().Language), StringComparer.OrdinalIgnoreCase);
            // For duplicate paths, keys compared case-insensitively, only the first metadata row
            // is kept.
            _metadata = data.Metadata.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            _identities = data.Entities.GroupBy(row => row.MediaId, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First().Path, StringComparer.OrdinalIgnoreCase);
            // Unlike the identities map, this keeps every distinct media ID found for a path.
            _mediaIds = data.Entities.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Select(row => row.MediaId).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
            // A duplicate OldMediaId, compared case-insensitively, makes ToDictionary throw and
            // the constructor fail.
            _aliases = data.Aliases.ToDictionary(row => row.OldMediaId, row => row.MediaId, StringComparer.OrdinalIgnoreCase);
            foreach (var playlist in data.Playlists)
            {
                try
                {
                    // A payload that deserializes to null is skipped. A later playlist with the
                    // same ID overwrites an earlier one.
                    var stored = System.Text.Json.JsonSerializer.Deserialize<FusePlayer.Models.CustomPlaylistData>(playlist.Payload);
                    if (stored is not null) _playlists[playlist.Id] = (stored.Name ?? "", stored.LibraryName ?? "");
                }
                catch (System.Text.Json.JsonException) { }
            }
            // Per file: sorted, distinct library names. Library keys with no known library map to
            // "" and are dropped.
            _libraries = data.LibraryFiles.GroupBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Select(row => names.GetValueOrDefault(row.LibraryKey, "")).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray(), StringComparer.OrdinalIgnoreCase);
            // Each root is (trimmed path, library name, is-folder). Trailing separators are
            // trimmed so LibrariesFor can append exactly one before prefix matching.
            _roots = libraries.SelectMany(library => (library.Folders ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => (path.TrimEnd('\\', '/'), library.Name, true)).Concat((library.Files ?? []).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => (path.TrimEnd('\\', '/'), library.Name, false)))).ToArray();
            // Cast rows without a positive person ID are ignored.
            Cast = data.Cast.Where(row => row.PersonId > 0).GroupBy(row => row.PersonId).ToDictionary(group => group.Key, group => group.ToArray());
            People = data.People.GroupBy(row => row.PersonId).ToDictionary(group => group.Key, group => group.ToArray());
            // People rows come before cast rows in the concatenation, so a People name wins over a
            // cast name for the same person.
            Names = data.People.Where(row => row.Name.Length > 0).Select(row => (row.PersonId, row.Name)).Concat(data.Cast.Where(row => row.Name.Length > 0).Select(row => (row.PersonId, row.Name))).GroupBy(row => row.PersonId).ToDictionary(group => group.Key, group => group.First().Name);
            // Only series-level TV rows count here: rows with neither a season nor an episode
            // number.
            _series = data.Metadata.Where(row => row.TmdbId > 0 && row.MediaType == "tv" && !row.EpisodeNumber.HasValue && !row.SeasonNumber.HasValue && row.Title.Length > 0).GroupBy(row => row.TmdbId).ToDictionary(group => group.Key, group => group.First().Title);
        }

        internal string[] LibrariesFor(string path)
        {
            // An indexed path returns its stored array, even when it is empty. Otherwise, roots
            // are used: a file root must equal the path, and a folder root also matches paths
            // beneath it. For example, folder "D:\Films" matches "D:\Films\a.mkv" but not
            // "D:\FilmsX\a.mkv".
            return _libraries.GetValueOrDefault(path) ?? _roots
                .Where(root => path.Equals(root.Item1, StringComparison.OrdinalIgnoreCase) ||
                    (root.Item3 && path.StartsWith(root.Item1 + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                .Select(root => root.Item2)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal string PathFor(QuabenorHealthIssue issue)
        {
            var mediaId = issue.EntityId;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Follows the alias chain from the entity ID until a known identity is found. The seen
            // set stops cycles such as A→B→A.
            while (mediaId.Length > 0 && seen.Add(mediaId))
            {
                if (_identities.TryGetValue(mediaId, out var path)) return path;
                if (!_aliases.TryGetValue(mediaId, out mediaId)) break;
            }
            // With no identity, the entity ID itself is used when it is a known metadata or
            // library path; otherwise the issue's stored path is used.
            return _metadata.ContainsKey(issue.EntityId) || _libraries.ContainsKey(issue.EntityId)
                ? issue.EntityId
                : issue.Path;
        }

        internal string AssociationFor(string path, bool episodeDetail = true)
        {
            // An empty path yields the "Catalogue Quabenor" placeholder, which Enrich drops under
            // a playlist.
            if (!_metadata.TryGetValue(path, out var metadata))
                return path.Length > 0 ? System.IO.Path.GetFileName(path) : "Catalogue Quabenor";
            // An episode carries SeriesTmdbId. A TV row without one is treated as the series
            // itself. Anything else gets 0.
            var seriesId = metadata.SeriesTmdbId ?? (metadata.MediaType == "tv" ? metadata.TmdbId : 0);
            if (seriesId > 0)
            {
                // The series-level title is preferred. Failing that, a title is derived from this
                // row's own title.
                var seriesName = _series.GetValueOrDefault(seriesId, EpisodeTitleResolver.SeriesTitle(metadata.Title));
                // Example: series "X", season 2, episode 5 gives "Série : X · Saison : 2 · Épisode
                // : 5". With episodeDetail false, only "Série : X" is returned.
                return "Série : " + (seriesName.Length > 0 ? seriesName : "nom local indisponible") +
                    (episodeDetail && metadata.SeasonNumber is { } season ? $" · Saison : {season}" : "") +
                    (episodeDetail && metadata.EpisodeNumber is { } episode ? $" · Épisode : {episode}" : "");
            }
            return (metadata.MediaType == "movie" ? "Film : " : "Média : ") + (metadata.Title.Length > 0 ? metadata.Title : System.IO.Path.GetFileNameWithoutExtension(path));
        }

        internal QuabenorHealthIssue? ActorIssueFor(int personId)
        {
            // Builds the issue once per person from that person's cast rows and caches the result,
            // including null.
            if (!_actorIssues.TryGetValue(personId, out var actorIssue))
                _actorIssues[personId] = actorIssue = Cast.TryGetValue(personId, out var rows) ? BuildActorIssue(this, personId, rows) : null;
            return actorIssue;
        }

        internal QuabenorHealthIssue Enrich(QuabenorHealthIssue issue)
        {
            // Orphan library references are returned unchanged.
            if (issue.Rule == "library-reference-orphan") return issue;
            // A person comes from the issue, or from an entity ID that parses to a person present
            // in Cast.
            var personId = issue.PersonId ?? (int.TryParse(issue.EntityId, out var parsed) && Cast.ContainsKey(parsed) ? parsed : null);
            // A person contributes every distinct cast path. Other issues use exactly one resolved
            // path, so paths[0] is safe below. A person with no cast rows gets no paths.
            var paths = personId is null
                ? new[] { PathFor(issue) }
                : Cast.GetValueOrDefault(personId.Value)?.Select(row => row.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
            // An unknown playlist ID yields the default tuple, whose Name and Language are null,
            // hence the null checks below.
            var playlist = _playlists.GetValueOrDefault(issue.PlaylistId);
            // Existing, path-derived and playlist-derived names are merged. Only names that are
            // current libraries survive, sorted and deduplicated.
            var libraryNames = (issue.LibraryNames ?? [])
                .Concat(paths.SelectMany(LibrariesFor))
                .Concat(LibraryLanguages.ContainsKey(playlist.Language ?? "") ? [playlist.Language ?? ""] : [])
                .Where(name => name.Length > 0 && LibraryLanguages.ContainsKey(name))
                .Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
            var association = issue.Association;
            // For a person, this produces one bullet per path and library pair, without episode
            // detail. Paths belonging to no library contribute nothing.
            if (association.Length == 0)
                association = personId is not null
                    ? string.Join("\n", paths.SelectMany(path => LibrariesFor(path).Select(library => "• Médiathèque " + library + " — " + AssociationFor(path, false))).Distinct(StringComparer.OrdinalIgnoreCase))
                    : AssociationFor(paths[0]);
            // The prefix check keeps a second enrichment from adding "Playlist : " twice. The bare
            // "Catalogue Quabenor" placeholder is dropped under a playlist.
            if (issue.PlaylistId.Length > 0 && !association.StartsWith("Playlist : ", StringComparison.Ordinal))
                association = "Playlist : " + (string.IsNullOrWhiteSpace(playlist.Name) ? "nom local indisponible" : playlist.Name) +
                    (association == "Catalogue Quabenor" ? "" : "\n" + association);
            // An existing actor name is kept. Otherwise the person's local name is used, or a
            // placeholder if none exists.
            var actorName = issue.ActorName.Length > 0 ? issue.ActorName : personId is null ? "" : Names.GetValueOrDefault(personId.Value, "Nom non disponible dans les crédits locaux");
            var technicalDetails = issue.TechnicalDetails;
            // The marker checks stop repeated enrichment from appending the same details twice.
            if (personId is not null && !technicalDetails.Contains("TMDB Person ID :", StringComparison.Ordinal))
                technicalDetails += $"\nTMDB Person ID : {personId}\nType d’association : crédit de distribution local" +
                    "\nMedia ID associés : " + string.Join(", ", paths.SelectMany(path => _mediaIds.GetValueOrDefault(path) ?? []).Distinct());
            else if (personId is null && _metadata.TryGetValue(paths[0], out var metadata))
                technicalDetails += $"\nTMDB : {metadata.TmdbId}\nSérie TMDB : {metadata.SeriesTmdbId}\nMedia ID : " +
                    string.Join(", ", _mediaIds.GetValueOrDefault(paths[0]) ?? []);
            if (issue.PersonLanguage.Length > 0 && !technicalDetails.Contains("Langue de la fiche :", StringComparison.Ordinal))
                technicalDetails += "\nLangue de la fiche : " + issue.PersonLanguage;
            // A non-person issue without a reference media ID gets the first media ID of its path,
            // or "".
            var enriched = issue with
            {
                LibraryNames = libraryNames,
                Association = association,
                PersonId = personId,
                ActorName = actorName,
                TechnicalDetails = technicalDetails,
                ReferenceMediaId = personId is null && issue.ReferenceMediaId.Length == 0
                    ? _mediaIds.GetValueOrDefault(paths.FirstOrDefault() ?? "")?.FirstOrDefault() ?? ""
                    : issue.ReferenceMediaId
            };
            // The label is only filled in when empty, and only for people.
            return enriched with { EntityLabel = issue.EntityLabel.Length > 0 ? issue.EntityLabel : personId is not null ? "Acteur : " + actorName : "" };
        }

        /// <summary>
        /// Checks a stored finding against the current local source. An actor's local-state finding
        /// is rebuilt from the person's current rows; a missing-file finding whose file is back no
        /// longer applies. Null means the finding no longer holds; anything else is enriched again.
        /// </summary>
        private QuabenorHealthIssue? RevalidateIssue(QuabenorHealthIssue issue)
        {
            // The rebuilt issue may be null when the person no longer has cast rows.
            if (issue.Rule == "actor-local-state" && issue.PersonId is > 0)
                return ActorIssueFor(issue.PersonId.Value);
            // These file-related findings are dropped once their path exists again, either as a
            // file or as a directory.
            if (issue.Rule is "media-file-missing" or "media-relocation-possible" or "media-relocation-incomplete" or "progress-file-orphan"
                && issue.Path.Length > 0 && (System.IO.File.Exists(issue.Path) || System.IO.Directory.Exists(issue.Path)))
                return null;
            return Enrich(issue);
        }

        /// <summary>
        /// Returns an empty array for a person with no source rows.
        /// </summary>
        internal HealthPersonSource[] SourceEvidenceRows(int personId) =>
            _sourceEvidenceRows.GetValueOrDefault(personId) ?? [];

        /// <summary>
        /// The profile only affects the first call for a given person and language; later calls
        /// return the cached result.
        /// </summary>
        internal Dictionary<string, FusePlayer.Models.SourceDataEvidence> EvidenceFor(int personId, string language, FusePlayer.Models.TmdbPersonMetadata? profile = null)
        {
            // Une même personne peut porter plusieurs problèmes visibles; les projeter une seule fois évite N crédits par acteur.
            if (!_personEvidence.TryGetValue((personId, language), out var evidence))
                _personEvidence[(personId, language)] = evidence = PersonEvidence(
                    _source with
                    {
                        People = People.GetValueOrDefault(personId) ?? [],
                        PersonSources = SourceEvidenceRows(personId)
                    }, personId, language, profile);
            return evidence;
        }

    }
}
