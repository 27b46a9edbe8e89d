/*
 * Declares three enums with implicit values from zero, so reordering members renumbers them;
 * CacheProfile runs from LocalIntegral 0 to Standard 7.
 */
namespace FusePlayer.Services;

internal enum StorageMode
{
    AppData,
    Portable,
    Custom,
}

internal enum CacheProfile
{
    LocalIntegral,
    LocalIntelligent,
    Balanced,
    SpaceSaving,
    Custom,
    Bypass,
    Minimum,
    Standard,
}

internal enum PlaybackPriorityMode
{
    Stopped,
    Paused,
    Active,
}
