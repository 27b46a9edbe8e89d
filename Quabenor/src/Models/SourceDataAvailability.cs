namespace FusePlayer.Models;

/// <summary>
/// What the source said about a piece of data when it was last asked.
/// </summary>
public enum SourceDataAvailability
{
    Pending = 0,
    Available,
    Unavailable,
    NotAvailable,
    Failed
}
