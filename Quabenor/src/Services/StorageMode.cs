/*
 * Storage location modes, with AppData as the zero default value.
 */
namespace FusePlayer.Services;

internal enum StorageMode
{
    AppData = 0,
    Portable = 1,
    Custom = 2
}
