namespace FusePlayer.Services;

/// <summary>
/// Record equality compares all twelve fields, so any changed value makes the records unequal.
/// </summary>
internal sealed partial record OrganizationEpisodeDetails(
    string Path,
    string SourceIdentity,
    int SeriesId,
    int Season,
    int Episode,
    int TmdbId,
    string Name,
    string Overview,
    string AirDate,
    int? RuntimeMinutes,
    string StillLocalPath,
    bool StillResolved);
