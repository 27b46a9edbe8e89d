namespace FusePlayer.Playback;

/// <summary>
/// A source given to the player: its location (path or URL) and the folder it was opened from.
/// </summary>
public sealed class MpvMedia
{
    public MpvMedia(string location, string? folder = null)
    {
        Location = location;
        Folder = folder ?? string.Empty;
    }

    public string Location { get; }

    public string Folder { get; }

    /// <summary>The player this media was last given to.</summary>
    internal MpvPlayer? Player { get; set; }

    /// <summary>
    /// Mutes the player while this media is its current one, until the returned scope is
    /// disposed. Scopes nest; the mute state from before the first one comes back with the last.
    /// </summary>
    public IDisposable SuspendAudioForSynchronization() => Player?.SuspendAudio(this) ?? MpvPlayer.NoScope;
}
