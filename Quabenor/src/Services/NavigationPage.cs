/*
 * Navigation targets, numbered 0 to 7, with Home as the default.
 */
namespace FusePlayer.Services;

internal enum NavigationPage
{
    Home = 0,
    Library = 1,
    Playlists = 2,
    Playlist = 3,
    Media = 4,
    Season = 5,
    Episode = 6,
    Person = 7
}
