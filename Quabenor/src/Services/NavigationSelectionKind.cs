namespace FusePlayer.Services;

/// <summary>
/// Values of NavigationSelection.Kind, which keeps a LibrarySelectionKind as its number. A folder
/// row of the library is a season row.
/// </summary>
internal static class NavigationSelectionKind
{
    internal const int LibraryFolderRow = (int)LibrarySelectionKind.Season;
}
