namespace FusePlayer.Services;

/// <summary>
/// What the skipper holds for one file: its hand mark, the reference of its season and the audio
/// match of that reference in this file. Each part may be missing.
/// </summary>
internal sealed record SkipperData(SkipperManual? Manual, SkipperReference? Reference, SkipperMatch? Match);

/// <summary>
/// An intro marked by hand, valid while the file keeps the stamp it was marked with.
/// </summary>
internal sealed record SkipperManual(SkipperFileStamp Stamp, SkipperRange Range);

/// <summary>
/// The intro of one episode that the other episodes of its season are matched against. Audio holds
/// its fingerprint: one spectral frame per 64 ms or, when Chromaprint is set, FFmpeg's raw
/// Chromaprint items. A learned reference was found by comparing episodes, a hand one copies a
/// hand mark; DetectorRevision says which version of the detector learned it.
/// </summary>
internal sealed record SkipperReference(
    Guid Id,
    string MediaKey,
    SkipperFileStamp Stamp,
    SkipperRange Range,
    uint[] Audio,
    bool Learned,
    int DetectorRevision,
    bool Chromaprint);

/// <summary>
/// The result of looking for a reference in a file with a given stamp, within the first
/// SearchMinutes minutes. A null Range means it was not found; Ignored means the user turned the
/// detection off for this file.
/// </summary>
internal sealed record SkipperMatch(
    Guid ReferenceId,
    SkipperFileStamp Stamp,
    SkipperRange? Range,
    int SearchMinutes,
    bool Ignored = false);
