namespace FusePlayer.Models;

/// <summary>
/// The places a context menu or card action list is configured for. Film is 0: the settings editor
/// opens on the first value. Movie is a film card's own context for card quick actions; it has no
/// menu of its own. Every value is distinct, as the menu settings hold one profile per value.
/// </summary>
public enum ContextMenuContext
{
    Film = 0,
    Series,
    Season,
    Episode,
    Actor,
    Playlist,
    Library,
    LeftSidebar,
    TrayMenu,
    Movie
}
