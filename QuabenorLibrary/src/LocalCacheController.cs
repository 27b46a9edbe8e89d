/*
 * Two internal enums with explicit values, one naming storage locations and one naming cache
 * profiles.
 */
using System.Text.Json;

namespace FusePlayer.Services;

internal enum StorageMode
{
    AppData = 0,
    Portable = 1,
    Custom = 2,
}

internal enum CacheProfile
{
    LocalIntegral = 0,
    LocalIntelligent = 1,
    Balanced = 2,
    SpaceSaving = 3,
    Custom = 4,
}
