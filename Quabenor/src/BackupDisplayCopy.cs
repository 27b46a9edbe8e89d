/*
 * Turns stored backup manifests and their French reason strings into localized display text. Row
 * picks a kind label and a format with or without a reason slot. Reason maps the text through
 * exact phrases, then two count patterns, then a prefix table, falling back to the raw text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FusePlayer;

internal static class BackupDisplayCopy
{
    /// <summary>
    /// Both count patterns must match the whole string; the captured digits are parsed by TryCount.
    /// </summary>
    private static readonly Regex RenameCount = new(@"^Renommage de ([0-9]+) élément\(s\)$", RegexOptions.CultureInvariant);
    private static readonly Regex PlaylistCount = new(@"^Suppression de ([0-9]+) playlist\(s\)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checked in order; the text after the matched prefix becomes the format argument, e.g.
    /// "Synchronisation de Musique" formats SyncLibrary with "Musique".
    /// </summary>
    private static readonly (string Prefix, string Key)[] TargetReasons =
    [
        ("Synchronisation de ", "Settings.Backup.Reason.SyncLibrary"),
        ("Désynchronisation de ", "Settings.Backup.Reason.UnsyncLibrary"),
        ("Modification de la playlist ", "Settings.Backup.Reason.EditPlaylist"),
        ("Suppression de la médiathèque ", "Settings.Backup.Reason.RemoveLibrary"),
        ("Réparation des associations de ", "Settings.Backup.Reason.RepairMatches"),
        ("Reconstruction de l’index ", "Settings.Backup.Reason.RebuildIndex"),
        ("Regroupement de versions : ", "Settings.Backup.Reason.GroupVersions"),
        ("Avant restauration de ", "Settings.Backup.Reason.BeforeRestore"),
        ("Annulation de l’opération ", "Settings.Backup.Reason.UndoOperation")
    ];

    internal static string Row(Services.QuabenorBackupManifest manifest)
    {
        // Any kind other than Manual or PreOperation is shown as Automatic.
        var kind = manifest.Kind switch
        {
            Services.QuabenorBackupKind.Manual => Services.LocalizationService.GetKey("Settings.Backup.Kind.Manual"),
            Services.QuabenorBackupKind.PreOperation => Services.LocalizationService.GetKey("Settings.Backup.Kind.PreOperation"),
            _ => Services.LocalizationService.GetKey("Settings.Backup.Kind.Automatic")
        };
        var localTime = manifest.CreatedUtc.ToLocalTime();
        // A null, empty or whitespace reason uses the format without a reason slot.
        return string.IsNullOrWhiteSpace(manifest.Reason)
            ? Services.LocalizationService.FormatKey(
                "Settings.Backup.SnapshotWithoutReason",
                localTime,
                kind)
            : Services.LocalizationService.FormatKey(
                "Settings.Backup.SnapshotWithReason",
                localTime,
                kind,
                Reason(manifest.Reason));
    }

    internal static string Reason(string reason)
    {
        // Exact phrases are tried first, so they win over the count and prefix rules.
        if (ExactReasons(reason) is { } key) { return Services.LocalizationService.GetKey(key); }
        if (TryCount(RenameCount, reason, out var count)) { return Services.LocalizationService.FormatKey("Settings.Backup.Reason.RenameItems", count); }
        if (TryCount(PlaylistCount, reason, out count)) { return Services.LocalizationService.FormatKey("Settings.Backup.Reason.DeletePlaylists", count); }
        foreach (var item in TargetReasons)
        {
            // The reason must be longer than the prefix, so a bare prefix with no target goes on
            // to later prefixes and then the raw text.
            if (reason.Length <= item.Prefix.Length || !reason.StartsWith(item.Prefix, StringComparison.Ordinal)) { continue; }
            return Services.LocalizationService.FormatKey(item.Key, reason[item.Prefix.Length..]);
        }
        // Unrecognized reasons are shown unchanged.
        return reason;
    }

    private static bool TryCount(Regex pattern, string reason, out int count)
    {
        var match = pattern.Match(reason);
        // On no match the group value is empty and parsing fails. NumberStyles.None allows digits
        // only, and a count beyond int range also fails, so "Renommage de 99999999999 élément(s)"
        // falls through to the prefix table and is returned raw.
        return int.TryParse(match.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out count);
    }

    /// <summary>
    /// Whole-string, case-sensitive matches only; anything else yields null.
    /// </summary>
    private static string? ExactReasons(string reason) => reason switch
    {
        "Créée depuis les paramètres" => "Settings.Backup.Reason.CreatedInSettings",
        "Fréquence programmée" => "Settings.Backup.Reason.Scheduled",
        "Synchronisation globale" => "Settings.Backup.Reason.SyncAll",
        "Anciennes entrées retirées — confirmation utilisateur" => "Settings.Backup.Reason.RemoveOldEntries",
        "Fichiers réellement supprimés — confirmation utilisateur" => "Settings.Backup.Reason.DeleteFiles",
        "Nettoyage ciblé de métadonnées — confirmation utilisateur" => "Settings.Backup.Reason.ClearMetadata",
        "Relocalisation confirmée d’un fichier" => "Settings.Backup.Reason.RelinkFile",
        "Réparation du chemin d’une playlist" => "Settings.Backup.Reason.RepairPlaylist",
        "Annulation d’une opération ciblée sur les fichiers du catalogue" => "Settings.Backup.Reason.UndoCatalogueFiles",
        "Rattachement d’une version de film" => "Settings.Backup.Reason.AttachVersion",
        "Détachement d’une version de film" => "Settings.Backup.Reason.DetachVersion",
        "Déplacement du cache" => "Settings.Backup.Reason.MoveCache",
        "Avant transfert de PC" => "Settings.Backup.Reason.BeforeTransfer",
        _ => null
    };
}
