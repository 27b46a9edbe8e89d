namespace FusePlayer.Playback;

/// <summary>
/// A libmpv call that returned an error code. Error holds mpv's code (for example -13, loading
/// failed).
/// </summary>
public sealed class MpvException : Exception
{
    public MpvException(int error, string operation)
        : base($"{operation}: {MpvNative.ErrorText(error)} ({error})")
    {
        Error = error;
    }

    public int Error { get; }
}
