/*
 * States of local data availability; later members alias the first eight values.
 */
namespace FusePlayer.Services;

internal enum LocalAvailabilityState
{
    Complete = 0,
    MetadataReady = 1,
    PartialImages = 2,
    IncompleteActors = 3,
    Downloading = 4,
    Error = 5,
    Stale = 6,
    Incomplete = 7,
    // Names newer code gives the same states.
    PartialReady = MetadataReady,
    MissingImages = PartialImages,
    PersonalDataMissing = IncompleteActors,
    Synchronizing = Downloading,
    MissingCoreMetadata = Incomplete
}
