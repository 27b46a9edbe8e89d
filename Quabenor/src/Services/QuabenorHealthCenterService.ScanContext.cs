/*
 * Runs the health-scan checks over a repository snapshot and collects their findings into one
 * shared issue list. ScanContext holds the state every check shares: the snapshot, lookup
 * dictionaries, journal, job checkpoint and cancellation token. RunStage wraps each check so it
 * can be cancelled and yields to playback first. It skips the check when journal.BeginStage
 * declines, and turns unexpected exceptions into a stage-error issue. Checks report through
 * AddIssue, which derives a stable id from a hash of the issue's key fields. Identity lookups
 * follow alias chains through entitiesById and aliases and stop on cycles.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    /// <summary>
    /// Holds the set of current issue ids; IsStale is true for an issue whose Id is absent from
    /// currentIds, so currentIds must be assigned before the method is used.
    /// </summary>
    private sealed class StaleIssueClosure
    {
        public System.Collections.Generic.HashSet<string> currentIds;
        public System.Func<QuabenorHealthIssue, bool> staleIssueFilter;
        internal bool IsStale(QuabenorHealthIssue item) => !currentIds.Contains(item.Id);
    }
    /// <summary>
    /// IsOutsideChangedFiles is true when an issue's EntityId is not in changedFiles; matching
    /// follows whatever comparer the set was built with.
    /// </summary>
    private sealed class ChangedFilesClosure
    {
        public System.Collections.Generic.HashSet<string> changedFiles;
        internal bool IsOutsideChangedFiles(QuabenorHealthIssue issue) => !changedFiles.Contains(issue.EntityId);
    }
    private sealed partial class ScanContext
    {
        /// <summary>
        /// When false, ShouldRunStage skips two stages, and missing-file details gain a note that
        /// only the light index search was done.
        /// </summary>
        public bool deep;
        public HealthRepositorySnapshot data;
        public System.Collections.Generic.List<QuabenorHealthIssue> issues;
        /// <summary>
        /// Running count of AddIssue calls, used only to throttle trace events.
        /// </summary>
        public int loggedIssues;
        public CancellationToken cancellationToken;
        public QuabenorHealthCenterService service;
        public QuabenorHealthCenterService.AnalysisJournal journal;
        public System.Collections.Generic.Dictionary<string, string> sources;
        public QuabenorHealthCenterService.AnalysisJob job;
        public System.Collections.Generic.Dictionary<string, string> playlistLabels;
        public HealthLibraryScope scope;
        public System.Collections.Generic.IReadOnlyList<FusePlayer.Models.MediaLibraryData> libraries;
        public System.Collections.Generic.Dictionary<string, HealthMediaEntity[]> entitiesById;
        public System.Collections.Generic.Dictionary<string, string> aliases;
        /// <summary>
        /// Roots whose files are not reported missing; see IsUnderUnavailableRoot.
        /// </summary>
        public string[] unavailableRoots;
        public System.Collections.Generic.Dictionary<string, HealthMediaMetadata> metadataByPath;
        public System.Collections.Generic.IReadOnlyDictionary<string, FileRelocationResult> relocations;
        public System.Collections.Generic.Dictionary<string, HealthBaseline[]> baselineById;
        public System.Collections.Generic.Dictionary<string, HealthMediaEntity> entitiesByPath;
        public bool playlistsHidden;
        public System.Collections.Generic.Dictionary<string, HealthBaseline[]> baselinesByPath;
        public IProgress<QuabenorHealthScanProgress> progress;
        public System.Collections.Generic.IReadOnlyDictionary<string, DuplicateDecision> duplicateDecisions;
        public System.Collections.Generic.Dictionary<string, string[]> memberships;
        public QuabenorHealthCenterService.DiagnosticContext diagnosticContext;
        public System.Collections.Generic.Dictionary<int, string> personLabels;
        public System.Collections.Generic.Dictionary<string, string> libraryLabels;
        /// <summary>
        /// The two filter delegates are assigned lazily with ??= in CheckIdentitiesAndFiles, so
        /// later calls reuse the same delegate instance.
        /// </summary>
        public System.Func<HealthLibraryFile, bool> libraryFileFilter;
        public System.Func<HealthMediaMetadata, bool> metadataFilter;
        public System.Func<HealthBaseline, int> baselineCounter;
        public System.Func<HealthBaseline, HealthMediaEntity> baselineEntityResolver;
        public System.Action firstStageAction;
        public System.Action secondStageAction;
        public System.Action thirdStageAction;
        public System.Func<DuplicateMediaItem, string> duplicateKeySelector;
        /// <summary>
        /// Matches by exact stage name; with deep set, every stage runs.
        /// </summary>
        internal bool ShouldRunStage(string s) => deep || !(s == "Images et métadonnées détaillées" || s == "Doublons de photos d’acteurs");
        /// <summary>
        /// Weights scale with the work a stage does and never drop below 1, even on an empty or
        /// null snapshot. For example, 40 metadata rows weigh 80 for the TMDB stage. The actor
        /// stage counts distinct positive person ids only.
        /// </summary>
        internal int StageWeight(string s) => s switch
        {
            "Identités et fichiers" => Math.Max(1, data?.Entities.Count ?? 0),
            "Associations TMDB et épisodes" => Math.Max(1, (data?.Metadata.Count ?? 0) * 2),
            "Acteurs et relations" => Math.Max(1, data?.Cast.Select(c => c.PersonId).Where(id => id > 0).Distinct().Count() ?? 0),
            "Images et métadonnées détaillées" => Math.Max(1, (data?.Metadata.Count ?? 0) + (data?.People.Count ?? 0)),
            _ => 1,
        };
        internal void AddIssue(string rule, QuabenorHealthCategory category, QuabenorHealthSeverity severity, string title, string details, string entity = "", string path = "", string playlist = "", string proposed = "", string repair = "", string? evidence = null, System.Collections.Generic.IReadOnlyList<string>? libraryNames = null, string association = "", string actorName = "", System.Collections.Generic.IReadOnlyList<FileRelocationCandidate>? relocationCandidates = null)
        {
            // The leading 1 is a fixed prefix in the hashed text, and details stand in when no
            // evidence is given. The same rule, entity, path, playlist and evidence therefore give
            // the same id on every scan. Title, severity and details do not affect the id when
            // evidence is supplied.
            string raw = string.Join('|', 1, rule, entity, path, playlist, evidence ?? details);
            // SHA-256 rendered as 64 uppercase hex characters.
            string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
            // Appends unconditionally, so two identical calls add two entries with the same id.
            issues.Add(new QuabenorHealthIssue(id, rule, category, severity, title, details, entity, path, playlist, proposed, repair, "", "", "", "", libraryNames, association, null, actorName, "", null, "", relocationCandidates));
            int logged = ++loggedIssues;
            // Traces the first 100 issues, then only every 500th (500, 1000, …), to limit log
            // volume on large scans.
            if (logged <= 100 || logged % 500 == 0) UiPerformanceTrace.Event("HEALTH_ISSUE_FOUND", $"id={id} rule={rule} severity={severity} count={logged}");
        }
        internal void RunStage(string name, Action action)
        {
            // Checked before the journal is touched, so a cancelled scan opens no new stage.
            cancellationToken.ThrowIfCancellationRequested(); service._scheduler.YieldToPlayback(cancellationToken);
            // When BeginStage returns false, the action is not run and FinishStage is not called.
            if (!journal.BeginStage(name, sources.GetValueOrDefault(name, ""), issues)) return;
            // Cancellation is rethrown only when this scan's token was cancelled. Any other
            // exception, including a cancellation from a different token, becomes a warning issue,
            // and the stage still finishes.
            try { action(); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { AddIssue("scan-stage-error", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Warning, "Vérification incomplète : " + name, ex.Message, evidence: name + ex.GetType().Name); UiPerformanceTrace.Event("HEALTH_SCAN_STAGE_FAILED", $"stage={name} error={ex}"); }
            // Prevents a stage cancelled during its action from being recorded as finished.
            cancellationToken.ThrowIfCancellationRequested();
            // After each stage, the checkpoint gets a fresh case-insensitive copy of the playlist
            // labels gathered so far.
            job.Checkpoint = job.Checkpoint with { PlaylistLabels = new(playlistLabels, StringComparer.OrdinalIgnoreCase) };
            journal.FinishStage();
        }
        /// <summary>
        /// Orphans are appended as they are, without AddIssue, so no id is computed and no trace is
        /// logged.
        /// </summary>
        internal void AddScopeOrphans() { if (scope is not null) issues.AddRange(scope.Orphans); }
        internal void CheckLibrarySources()
        {
            // For each library, folders and files are merged, null lists count as empty, and
            // blanks are dropped. Duplicates are removed case-insensitively, so each source is
            // probed once per library.
            foreach (var library in libraries)
                foreach (string source in (library.Folders ?? []).Concat(library.Files ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A source is fine if it exists as a directory or file, or if the snapshot
                    // lists it as confirmed deleted.
                    if (Directory.Exists(source) || File.Exists(source) || data?.ConfirmedDeletedPaths?.Contains(source, StringComparer.OrdinalIgnoreCase) == true) continue;
                    AddIssue("library-source-missing", QuabenorHealthCategory.Libraries, QuabenorHealthSeverity.Warning, "Source indisponible : " + library.Name, "Le dossier ou fichier source de cette médiathèque n’est pas accessible. Un disque déconnecté peut produire cet avertissement sans perte de données.", path: source, evidence: library.Name + source, libraryNames: [library.Name], association: "Médiathèque : " + library.Name);
                }
        }
        internal void CheckSqlMaintenance()
        {
            // Each maintenance finding becomes one issue whose rule is prefixed with
            // "sql-maintenance-".
            foreach (var maintenance in SqlMaintenanceService.LoadSnapshot().Issues)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A code of "index-missing:abc" yields proposed "abc" and the "sql-index" repair;
                // other codes propose nothing.
                bool missingIndex = maintenance.Code.StartsWith("index-missing:", StringComparison.Ordinal);
                string proposed = missingIndex ? maintenance.Code["index-missing:".Length..] : string.Empty;
                // Library rules are filed under Libraries and list every distinct library name.
                // Severity is Critical if the finding is critical, Information for
                // "compaction-candidate", and Warning otherwise.
                bool library = QuabenorHealthCenterService.IsLibraryRule("sql-maintenance-" + maintenance.Code);
                AddIssue("sql-maintenance-" + maintenance.Code, library ? QuabenorHealthCategory.Libraries : QuabenorHealthCategory.Database,
                    maintenance.Critical ? QuabenorHealthSeverity.Critical : maintenance.Code == "compaction-candidate" ? QuabenorHealthSeverity.Information : QuabenorHealthSeverity.Warning,
                    missingIndex ? "Index SQLite manquant" : "Maintenance SQL : anomalie détectée", maintenance.Details, proposed: proposed, repair: missingIndex ? "sql-index" : string.Empty, evidence: maintenance.Code,
                    libraryNames: library ? libraries.Select(l => l.Name).Distinct().ToArray() : null, association: library ? "Index commun des médiathèques" : "");
            }
        }
        /// <summary>
        /// Follows aliases until an id appears in entitiesById, and returns the entity only when
        /// exactly one shares that id. Blank ids, a missing alias, duplicates and cycles all give
        /// null. Example: with A→B and B mapped to one entity, A resolves to it; A→B→A returns
        /// null.
        /// </summary>
        internal HealthMediaEntity? ResolveEntity(string id)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
            {
                if (entitiesById.TryGetValue(id, out var match)) return match.Length == 1 ? match[0] : null;
                id = aliases.GetValueOrDefault(id);
            }
            return null;
        }
        /// <summary>
        /// True when the chain reaches an id held by zero or several entities, or loops back on
        /// itself (id is non-blank there because seen.Add failed). False for a blank input or a
        /// chain that simply ends without an alias.
        /// </summary>
        internal bool IsUnresolvable(string id)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
            {
                if (entitiesById.TryGetValue(id, out var match)) return match.Length != 1;
                id = aliases.GetValueOrDefault(id);
            }
            return !string.IsNullOrWhiteSpace(id);
        }
        /// <summary>
        /// Trimming the trailing separator lets "D:\Media" and "D:\Media\" both cover
        /// "D:\Media\a.mkv", while "D:\Media2\a.mkv" does not match.
        /// </summary>
        internal bool IsUnderUnavailableRoot(string path) => unavailableRoots.Any(root => path.Equals(root, StringComparison.OrdinalIgnoreCase)
                                                                   || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        internal void CheckIdentitiesAndFiles()
        {
            for (int total = data.Entities.Count, index = 0; index < total; index++)
            {
                cancellationToken.ThrowIfCancellationRequested(); service._scheduler.YieldToPlayback(cancellationToken);
                var entity = data.Entities[index];
                // Each entity is a journal unit keyed by FileUnitKey. The job's recorded source
                // hash is preferred, and SourceHash is computed only when none exists.
                string unit = FileUnitKey(entity);
                using var scope = journal.Unit(unit, job.FileSources.GetValueOrDefault(unit, SourceHash(entity)), issues, total);
                // A cached unit is skipped; the using disposes the unit scope at the end of each
                // iteration, including on continue.
                if (scope.IsCached) continue;
                // An entity without a usable id or absolute path gets only this critical issue;
                // later checks would rely on both.
                if (string.IsNullOrWhiteSpace(entity.MediaId) || !IsValidAbsolutePath(entity.Path))
                {
                    AddIssue("media-identity-invalid", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Critical, "Identité média invalide", "Le Media ID ou son chemin autoritaire est absent ou invalide.", entity.MediaId, entity.Path);
                    continue;
                }
                // Applies to anything that is not an existing directory, so a missing file can
                // also get this notice.
                if (!Directory.Exists(entity.Path) && !metadataByPath.ContainsKey(entity.Path))
                    AddIssue("media-metadata-missing", QuabenorHealthCategory.Associations, QuabenorHealthSeverity.Information, "Fiche média non synchronisée", "Le fichier possède un Media ID local, mais aucune fiche TMDB persistante n’est encore liée à son chemin.", entity.MediaId, entity.Path);
                // Existing paths, or paths under a disconnected root, are not treated as missing.
                if (File.Exists(entity.Path) || Directory.Exists(entity.Path) || IsUnderUnavailableRoot(entity.Path)) continue;
                var container = metadataByPath.GetValueOrDefault(entity.Path);
                // Skips a missing TV show container, meaning TV metadata with no episode number
                // whose path has no relocation extension. It is skipped when other TV metadata
                // with the same TmdbId still lives beneath that path.
                if (container?.MediaType == "tv" && !container.EpisodeNumber.HasValue
                    && !RelocationExtensions.Contains(Path.GetExtension(entity.Path))
                    && data.Metadata.Any(item => item.MediaType == "tv" && item.TmdbId == container.TmdbId
                        && item.Path.StartsWith(entity.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // An entity with no relocation result counts as an incomplete search.
                var relocation = relocations?.GetValueOrDefault(entity.MediaId);
                if (relocation?.Relocated == true) continue;
                var candidates = relocation?.Candidates ?? Array.Empty<FileRelocationCandidate>();
                bool searchIncomplete = relocation == null || relocation.SearchIncomplete;
                // Candidates give "possible" (Warning); a missing or incomplete search gives
                // "incomplete" (Warning); otherwise the rule is "missing" (Critical).
                string rule = candidates.Length > 0 ? "media-relocation-possible" : searchIncomplete ? "media-relocation-incomplete" : "media-file-missing";
                AddIssue(rule, QuabenorHealthCategory.Associations, candidates.Length > 0 || searchIncomplete ? QuabenorHealthSeverity.Warning : QuabenorHealthSeverity.Critical,
                    candidates.Length > 0 ? "Fichier déplacé possible — correspondance à confirmer" : searchIncomplete ? "Relocalisation à vérifier — recherche incomplète" : "Fichier média absent",
                    "L’ancien chemin ne répond plus. " + (candidates.Length > 0 ? candidates.Length.ToString("N0") + " candidat(s) dans la même médiathèque. Comparez les caractéristiques avant confirmation; aucune fusion ambiguë n’est automatique." : searchIncomplete ? "La recherche n’a pas pu couvrir toutes les sources. Vérifiez l’accès aux dossiers avant de conclure à une suppression." : "La recherche de relocalisation n’a pas retrouvé de correspondance suffisamment fiable. Le fichier peut encore avoir été renommé ou déplacé; aucune suppression n’est déduite.")
                        + (deep ? "" : " Recherche légère sur l’index local : Rechercher / relocaliser lance la comparaison approfondie dans les racines configurées.") +
                    "\n\nAncienne taille connue : " + (baselineById.GetValueOrDefault(entity.MediaId)?.FirstOrDefault()?.FileLength is long len and >= 0 ? len.ToString("N0") + " octets" : "inconnue")
                        + "\nAncienne durée locale connue : " + (data.Progress.FirstOrDefault(p => p.Path.Equals(entity.Path, StringComparison.OrdinalIgnoreCase))?.DurationMilliseconds is long ms and > 0 ? TimeSpan.FromMilliseconds(ms).ToString() : "inconnue"),
                    entity.MediaId, entity.Path, evidence: entity.Path + string.Join('|', candidates.Select(candidate => candidate.Path)), relocationCandidates: candidates);
            }
            // Each id mapped to more than one entity is reported once, listing all their paths.
            foreach (var group in entitiesById.Values.Where(group => group.Length > 1)) AddIssue("duplicate-media-id", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Critical, "Media ID dupliqué", string.Join("\n", group.Select(item => item.Path)), group[0].MediaId, repair: "");
            // Groups baselines by path case-insensitively; a path is flagged when it carries two
            // or more distinct non-blank ids.
            foreach (var group in data.Baselines.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase))
            {
                var ids = group.Select(item => item.MediaId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (ids.Length > 1)
                    AddIssue("path-multiple-identities", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Critical, "Un fichier possède plusieurs Media ID", string.Join(", ", ids), path: group.Key);
            }
            // An id whose baselines point at several paths is a warning rather than critical.
            foreach (var group in baselineById.Values.Where(group => group.Length > 1))
                AddIssue("identity-multiple-files", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Warning, "Un Media ID référence plusieurs fichiers existants", string.Join("\n", group.Select(item => item.Path)), group[0].MediaId);
            // Library files and metadata count as orphans when no entity has their exact path in
            // entitiesByPath.
            foreach (var orphanMetadata in data.LibraryFiles.Where(libraryFileFilter ??= IsLibraryFileWithoutIdentity))
                AddIssue("library-file-without-identity", QuabenorHealthCategory.Libraries, QuabenorHealthSeverity.Warning, "Fichier indexé sans Media ID", "La médiathèque possède une entrée de fichier sans identité locale stable.", path: orphanMetadata.Path, evidence: orphanMetadata.LibraryKey + orphanMetadata.Path);
            foreach (var orphanMetadata in data.Metadata.Where(metadataFilter ??= IsMetadataWithoutIdentity))
                AddIssue("metadata-without-identity", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Warning, "Métadonnées sans Media ID autoritaire", "La fiche persistante existe, mais aucune identité média ne porte son chemin.", path: orphanMetadata.Path);
        }
        internal bool IsLibraryFileWithoutIdentity(HealthLibraryFile item) => !entitiesByPath.ContainsKey(item.Path);
        internal bool IsMetadataWithoutIdentity(HealthMediaMetadata item) => !entitiesByPath.ContainsKey(item.Path);
        /// <summary>
        /// A progress row with a MediaId is checked only against entitiesById. A row without one is
        /// flagged only when its file is gone and not under an unavailable root.
        /// </summary>
        internal void CheckProgress()
        {
            foreach (var progress in data.Progress)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!string.IsNullOrWhiteSpace(progress.MediaId) && !entitiesById.ContainsKey(progress.MediaId))
                    AddIssue("progress-identity-orphan", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Warning, "Progression liée à un Media ID absent", "La progression existe, mais son identité média n’existe plus.", progress.MediaId, progress.Path);
                else if (string.IsNullOrWhiteSpace(progress.MediaId) && !File.Exists(progress.Path) && !IsUnderUnavailableRoot(progress.Path))
                    AddIssue("progress-file-orphan", QuabenorHealthCategory.Database, QuabenorHealthSeverity.Information, "Progression liée à un fichier absent", "Cette ancienne position pourrait être inutilisée; aucune suppression automatique n’est proposée.", path: progress.Path);
            }
        }
    }
}
