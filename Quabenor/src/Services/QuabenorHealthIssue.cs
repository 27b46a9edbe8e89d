/*
 * Describes one issue found by a health check as an immutable record whose many optional fields
 * default to empty strings, null lists or false. Computed properties turn the raw fields into
 * French display text. The category and problem labels are then passed through LocalizationService
 * for display, and those localized copies are left out of JSON serialization. Problem, entity and
 * list-title text each fall back through several fields so that an issue always shows some text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

#nullable enable

namespace FusePlayer.Services
{
    sealed record QuabenorHealthIssue(
        string Id,
        string Rule,
        QuabenorHealthCategory Category,
        QuabenorHealthSeverity Severity,
        string Title,
        string Details,
        string EntityId = "",
        string Path = "",
        string PlaylistId = "",
        string ProposedPath = "",
        string RepairKind = "",
        string EntityLabel = "",
        string ProblemType = "",
        string ReferenceMediaId = "",
        string TechnicalDetails = "",
        IReadOnlyList<string>? LibraryNames = null,
        string Association = "",
        int? PersonId = null,
        string ActorName = "",
        string CacheState = "",
        IReadOnlyList<string>? MissingData = null,
        string PersonLanguage = "",
        IReadOnlyList<FileRelocationCandidate>? RelocationCandidates = null,
        DateTime VerifiedUtc = default,
        string CheckStage = "",
        string CheckUnit = "",
        IReadOnlyList<string>? RelatedMediaIds = null,
        bool SourceVerifiedAvailable = false,
        IReadOnlyList<LocalAvailabilityTarget>? LocalDataTargets = null,
        string LocalDataLibraryKey = "")
    {
        /// <summary>
        /// For example, Category Files gives "Fichiers".
        /// </summary>
        public string CategoryLabel => LabelForCategory(Category);

        /// <summary>
        /// The localized label is rebuilt from CategoryLabel on each read, and System.Text.Json
        /// skips it, so serialized output keeps only the untranslated label.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayCategoryLabel => LocalizationService.Get(CategoryLabel);

        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayProblemLabel => LocalizationService.Get(ProblemLabel);

        /// <summary>
        /// Any category not listed here, including values outside the enum, falls through to "Base
        /// de données".
        /// </summary>
        internal static string LabelForCategory(QuabenorHealthCategory category) =>
            category switch
            {
                QuabenorHealthCategory.Associations => "Associations",
                QuabenorHealthCategory.Files => "Fichiers",
                QuabenorHealthCategory.Images => "Images",
                QuabenorHealthCategory.SeriesEpisodes => "Séries / épisodes",
                QuabenorHealthCategory.Actors => "Acteurs",
                QuabenorHealthCategory.Playlists => "Playlists",
                QuabenorHealthCategory.Cache => "Cache",
                QuabenorHealthCategory.Libraries => "Médiathèque",
                QuabenorHealthCategory.Metadata => "Métadonnées",
                QuabenorHealthCategory.Synchronization => "Synchronisation",
                QuabenorHealthCategory.RemoteSource => "Source distante",
                QuabenorHealthCategory.InternalConsistency => "Cohérence interne",
                _ => "Base de données"
            };

        /// <summary>
        /// A ProblemType that is null, empty or whitespace is ignored. For example, with
        /// ProblemType "" and Rule "image-empty" the label is "Image vide", while an unknown rule
        /// falls back to Title.
        /// </summary>
        public string ProblemLabel =>
            !string.IsNullOrWhiteSpace(ProblemType)
                ? ProblemType
                : Rule switch
                {
                    "library-source-missing" => "Source de médiathèque indisponible",
                    "scan-stage-error" => "Analyse incomplète",
                    "image-missing" => "Image manquante",
                    "image-empty" => "Image vide",
                    "image-corrupt" => "Image endommagée",
                    "image-unreadable" => "Image inaccessible",
                    _ => Title
                };

        public string DisplayEntity
        {
            get
            {
                // Whitespace-only labels are skipped in the same way as empty ones.
                if (!string.IsNullOrWhiteSpace(EntityLabel))
                {
                    return EntityLabel;
                }
                if (!string.IsNullOrWhiteSpace(Path))
                {
                    // The fully qualified System.IO.Path is needed because the record's own Path
                    // property hides the type name. For example, "/media/films/a.mkv" gives
                    // "a.mkv".
                    return System.IO.Path.GetFileName(Path);
                }
                return ProblemLabel;
            }
        }

        public string ListTitle
        {
            get
            {
                // Severity values other than Critical and Warning show as "Information". For
                // example, Warning with Title "X" gives "[Avertissement] X", and this prefix is
                // not localized.
                var severity = Severity switch
                {
                    QuabenorHealthSeverity.Critical => "Critique",
                    QuabenorHealthSeverity.Warning => "Avertissement",
                    _ => "Information"
                };
                return $"[{severity}] {Title}";
            }
        }
    }
}
