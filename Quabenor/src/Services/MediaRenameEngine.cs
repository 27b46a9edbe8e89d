namespace FusePlayer.Services;

/// <summary>
/// Réglages du moteur de renommage choisis avant l'analyse d'un lot.
/// </summary>
internal static class MediaRenameEngine
{
    /// <summary>Which kinds of media the automatic identification looks at.</summary>
    internal sealed class MediaRenameCustomChoices
    {
        public bool ScanMovies { get; init; } = true;
        public bool ScanTv { get; init; }
    }
}
