namespace FusePlayer.Models;

/// <summary>
/// The places a context menu or card action list is configured for. Film is 0: the settings editor
/// opens on the first value. Movie names the same context as Film.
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
    Movie = Film
}
