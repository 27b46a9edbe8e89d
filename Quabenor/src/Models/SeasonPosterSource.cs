namespace FusePlayer.Models;

/// <summary>
/// Where a season's poster came from. None is 0, so a season without a chosen poster reads as None.
/// </summary>
public enum SeasonPosterSource
{
    None = 0,
    SeasonMetadata,
    SeriesFallback,
    UserSelection
}
