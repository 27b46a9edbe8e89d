/*
 * Scopes a restore can cover; All is zero, the default value.
 */
namespace FusePlayer.Services;

public enum QuabenorRestoreScope
{
    All = 0,
    Media = 1,
    Playlists = 2,
    Settings = 3,
    Progress = 4,
    Metadata = 5
}
