namespace FusePlayer.Services;

/// <summary>
/// What removing entries from the catalogue leaves behind, as the confirmation states it.
/// </summary>
internal static class CatalogueRemovalOutcome
{
    /// <summary>
    /// A format whose {0} is the number of entries; the files on disk are kept either way.
    /// </summary>
    internal static string MessageFormatForCount(int count) => count == 1
        ? "Son entrée de catalogue sera retirée ; le fichier reste sur le disque."
        : "Leurs {0:N0} entrées de catalogue seront retirées ; les fichiers restent sur le disque.";
}
