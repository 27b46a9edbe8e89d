namespace FusePlayer;

/// <summary>
/// Why data from a source could not be had. None is 0, so evidence without a failure reads as None.
/// </summary>
public enum SourceFailureKind
{
    None = 0,
    Network,
    Timeout,
    RateLimited,
    Authentication,
    Credentials,
    NotConfigured,
    SourceTemporary,
    InvalidResponse,
    InvalidData,
    LocalFile,
    Database,
    PersistenceError,
    InternalConsistency
}
