namespace FusePlayer.Services;

/// <summary>
/// The glyph drawn for a card or menu action. None draws nothing; Unknown marks an action whose icon
/// is still to be resolved.
/// </summary>
public enum CardActionIcon
{
    None = 0,
    Unknown,
    Play,
    Information,
    Menu,
    Settings,
    AddFile,
    AddToPlaylist,
    Rename,
    AdvancedRename,
    Reassociate,
    EditDetails,
    EditLibrary,
    EditPlaylist,
    Reorder,
    Episodes,
    Synchronize,
    Desynchronize,
    OpenLocation,
    OpenExternal,
    MarkWatched,
    MarkUnwatched,
    Watchlist,
    WatchlistActive,
    WatchlistOn,
    WatchlistOff,
    Selected,
    Unselected,
    SelectionModeOn,
    SelectionModeOff,
    Show,
    Hide,
    Delete
}
