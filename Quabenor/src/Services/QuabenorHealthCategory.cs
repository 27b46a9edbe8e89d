namespace FusePlayer.Services;

/// <summary>
/// The area a health issue belongs to. Database is 0: a category without its own label is shown
/// as "Base de données".
/// </summary>
public enum QuabenorHealthCategory
{
    Database = 0,
    Associations,
    Files,
    Images,
    SeriesEpisodes,
    Actors,
    Playlists,
    Cache,
    Libraries,
    Metadata,
    Synchronization,
    RemoteSource,
    InternalConsistency,
    Actor,
    Baselines,
    Checkpoint,
    Duplicates,
    File,
    Integrity,
    Inventory,
    LibraryRegistry,
    Maintenance,
    Playlist,
    System,
    Tasks,
    UserActionRequired
}
