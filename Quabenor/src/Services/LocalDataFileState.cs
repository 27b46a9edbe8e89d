namespace FusePlayer.Services;

internal enum LocalDataFileState
{
    /// <summary>
    /// None is 0, so an unset state reads as None, not Missing.
    /// </summary>
    None = 0,
    Missing = 1,
    Empty = 2,
    Corrupt = 3,
    Unreadable = 4,
    InvalidPath = 5,
    /// <summary>The file is there and readable: no problem, like None.</summary>
    Ready = None
}
