/*
 * Turns one local availability item into a problem record with a category, a French label, a
 * severity, a suggested action, a source and a cause. Classify tests the item's conditions in a
 * fixed order, and the first match decides the result. Source unavailability comes first, then
 * internal consistency, remote failures, file state, association, untargeted items,
 * synchronization state, and finally the targeted field. The exception type reports its failure
 * kind from the file state of the item it carries.
 */
using System;
using System.IO;
using System.Linq;
using FusePlayer.Models;

namespace FusePlayer.Services;

internal sealed record LocalDataProblem(
    QuabenorHealthCategory Category,
    string Type,
    QuabenorHealthSeverity Severity,
    string Action,
    string Source,
    string Cause);

internal static class LocalDataProblemClassifier
{
    internal static LocalDataProblem Classify(LocalAvailabilityItem item)
    {
        // This is the default action that Problem uses when no action is passed. A field ending in
        // "Thumbnails" gets the rebuild action. With no target, the action is to recheck local
        // data, and otherwise it is to retry the targeted item.
        var repair = item.Target?.Field is { } f && f.EndsWith("Thumbnails", StringComparison.Ordinal)
            ? "Reconstruire les miniatures"
            : item.Target == null ? "Revérifier les données locales" : "Réessayer la donnée ciblée";
        // An empty Detail falls back to the status label, so the cause text is built from one of
        // the two.
        var cause = item.Detail.Length > 0 ? item.Detail : item.StatusLabel;
        // This check runs first, so an item marked unavailable at the source is reported as
        // information even if its file or failure kind is also bad.
        if (item.IsUnavailableAtSource)
            return Problem(QuabenorHealthCategory.RemoteSource, "Donnée obligatoire non disponible à la source", "TMDB", cause, QuabenorHealthSeverity.Information, "Consulter la source / revérifier ultérieurement");
        // An untargeted item also counts as inconsistent when its name contains one of the two
        // words, even if its failure kind is something else.
        if (item.FailureKind == SourceFailureKind.InternalConsistency || item.Target == null && (item.Name.Contains("Vérification", StringComparison.Ordinal) || item.Name.Contains("incohérent", StringComparison.Ordinal)))
            return Problem(QuabenorHealthCategory.InternalConsistency, "État de données locales incohérent", "Validation / DB / cache", cause);
        // Timeout has no label of its own and takes the default case. Only Authentication swaps
        // the retry-after-delay action for checking access.
        if (item.FailureKind is SourceFailureKind.Network or SourceFailureKind.RateLimited or SourceFailureKind.Timeout or SourceFailureKind.Authentication)
            return Problem(QuabenorHealthCategory.RemoteSource, item.FailureKind switch { SourceFailureKind.RateLimited => "Limitation de requêtes TMDB", SourceFailureKind.Authentication => "Accès TMDB refusé", SourceFailureKind.Network => "Erreur réseau temporaire", _ => "Erreur TMDB temporaire" }, "TMDB / réseau", cause, QuabenorHealthSeverity.Warning, item.FailureKind == SourceFailureKind.Authentication ? "Vérifier les accès TMDB" : "Réessayer après le délai de reprise");
        // The file branch is entered by any non-Ready state, or by a LocalFile failure on a Ready
        // file. The Ready case falls to the generic file label.
        if (item.FileState != LocalDataFileState.Ready || item.FailureKind == SourceFailureKind.LocalFile)
        {
            var label = item.FileState switch { LocalDataFileState.Missing => "Fichier cache absent", LocalDataFileState.Empty => "Fichier cache vide", LocalDataFileState.Corrupt => "Image locale corrompue", LocalDataFileState.Unreadable => "Fichier cache inaccessible", LocalDataFileState.InvalidPath => "Chemin local invalide", _ => "Erreur de fichier local" };
            // The resource path is appended after a dash only when it is non-empty.
            return Problem(QuabenorHealthCategory.Files, label, "Fichier / cache local", cause + (item.ResourcePath.Length > 0 ? " — " + item.ResourcePath : ""));
        }
        // This is an exact, case-sensitive name match.
        if (item.Name == "Association TMDB")
            return Problem(QuabenorHealthCategory.Associations, "Association TMDB requise", "Catalogue local", cause, QuabenorHealthSeverity.Warning, "Choisir une association");
        // Every untargeted item that is still unclassified ends here, so the code below always has
        // a Target.
        if (item.Target == null)
            return Problem(
                QuabenorHealthCategory.Metadata,
                "Donnée locale à compléter manuellement",
                "Choix manuel / catalogue local",
                cause,
                QuabenorHealthSeverity.Information,
                "Vérifier le champ manuel sans écraser son contenu");
        if (item.SynchronizationState == SynchronizationDataState.Synchronizing)
            return Problem(QuabenorHealthCategory.Synchronization, "Synchronisation en cours", "Synchronisation ciblée", cause, QuabenorHealthSeverity.Information, "Attendre puis revérifier");
        if (item.SynchronizationState == SynchronizationDataState.Failed)
            return Problem(QuabenorHealthCategory.Synchronization, "Synchronisation ciblée incomplète", "Synchronisation ciblée", cause, QuabenorHealthSeverity.Warning);
        // Target is non-null at this point, so the fallback only covers a null Field.
        var field = item.Target?.Field ?? "";
        // Exact names are tested before the "Thumbnails" suffix. Any other field is reported as
        // generic metadata.
        var kind = field switch
        {
            "Portrait" or "PortraitOriginal" => "Portrait acteur",
            "PortraitReference" => "Référence du portrait incohérente",
            "Biography" => "Biographie",
            "EpisodeTitle" => "Titre descriptif d’épisode",
            "SeasonPoster" or "Poster" or "PosterOriginal" or "SeasonPosterOriginal" => "Affiche",
            "Backdrop" or "BackdropOriginal" => "Arrière-plan",
            "EpisodeStill" or "EpisodeStillOriginal" => "Image d’épisode",
            _ when field.EndsWith("Thumbnails", StringComparison.Ordinal) => "Miniatures",
            _ => "Métadonnée"
        };
        // PortraitReference is checked first, so it goes to Actors even though it starts with
        // "Portrait". For example, "SeasonPosterOriginal" contains "Poster", so it goes to Images
        // with the label "Affiche — donnée manquante" unless its state is Unknown or Stale.
        return Problem(
            field == "PortraitReference" ? QuabenorHealthCategory.Actors : field.Contains("Poster", StringComparison.Ordinal) || field.Contains("Backdrop", StringComparison.Ordinal) || field.StartsWith("Portrait", StringComparison.Ordinal) || field.StartsWith("EpisodeStill", StringComparison.Ordinal) || field.EndsWith("Thumbnails", StringComparison.Ordinal) ? QuabenorHealthCategory.Images : QuabenorHealthCategory.Metadata,
            kind + (item.SynchronizationState == SynchronizationDataState.Unknown ? " — disponibilité à vérifier" : item.SynchronizationState == SynchronizationDataState.Stale ? " — donnée obsolète" : " — donnée manquante"),
            item.SourceVerifiedAvailable ? "TMDB confirmé / stockage local" : "Source non vérifiée",
            item.Detail.Length > 0 ? item.Detail : item.SynchronizationState == SynchronizationDataState.Unknown
                ? "Aucune preuve spécifique ne confirme encore la disponibilité de ce champ ; son absence chez TMDB n’est pas présumée."
                : "Le champ requis par le profil de cache n’est pas valide localement.",
            QuabenorHealthSeverity.Information);

        // This local function captures repair, and its severity defaults to Warning.
        LocalDataProblem Problem(QuabenorHealthCategory category, string type, string source, string problemCause, QuabenorHealthSeverity severity = QuabenorHealthSeverity.Warning, string? action = null)
            => new(category, type, severity, action ?? repair, source, problemCause);
    }
}

internal sealed class LocalDataRepairVerificationException(string message, LocalAvailabilityItem item)
    : IOException(message)
{
    /// <summary>
    /// A null item or a Ready file gives InternalConsistency, and any other file state gives
    /// LocalFile.
    /// </summary>
    internal SourceFailureKind Kind => item?.FileState is null or LocalDataFileState.Ready
        ? SourceFailureKind.InternalConsistency
        : SourceFailureKind.LocalFile;
}
