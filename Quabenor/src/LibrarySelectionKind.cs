namespace FusePlayer;

/// <summary>
/// What a selected library entry stands for. Media is 0, so an unset kind reads as a plain media;
/// navigation history keeps the value as its number.
/// </summary>
public enum LibrarySelectionKind
{
    Media = 0,
    Series = 1,
    Season = 2,
    Episode = 3
}
