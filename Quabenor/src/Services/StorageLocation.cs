/*
 * Two mutable settings holders: StorageLocation keeps the chosen storage mode and its roots, and
 * StorageMigrationJournal tracks one move between roots through a staging folder, with a stage
 * label and copy counters.
 */
namespace FusePlayer.Services;

internal sealed class StorageLocation
{
    public int Version { get; set; } = 1;
    public StorageMode Mode { get; set; }
    public string CustomRoot { get; set; } = "";
    public string LastPortableRoot { get; set; } = "";
}

internal sealed class StorageMigrationJournal
{
    /// <summary>
    /// Each new journal gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourceRoot { get; set; } = "";
    public string SourceCacheRoot { get; set; } = "";
    public string TargetRoot { get; set; } = "";
    public string StageRoot { get; set; } = "";
    public StorageMode TargetMode { get; set; }
    public string PreviousTargetRoot { get; set; } = "";
    /// <summary>
    /// New journals start at the "Preparing" stage.
    /// </summary>
    public string Stage { get; set; } = "Preparing";
    public long FilesCopied { get; set; }
    public long BytesCopied { get; set; }
}
