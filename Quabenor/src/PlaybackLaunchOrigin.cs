namespace FusePlayer;

/// <summary>
/// Where a playback was started from.
/// </summary>
public enum PlaybackLaunchOrigin
{
    FuseLibrary,
    ExistingLibrary,
    LibraryHome,
    PersonalFolder
}
