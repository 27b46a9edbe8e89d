namespace FusePlayer.Playback;

/// <summary>
/// Immutable snapshot whose instances compare equal when all fields match.
/// </summary>
public sealed record AudioOutputHealth(
    string Driver,
    string Device,
    string IntendedTrack,
    int SelectedTrack,
    int SampleRate,
    string Channels,
    bool Ready,
    string PreferredDevice,
    bool UsingDefaultFallback,
    long ChoiceRevision);
