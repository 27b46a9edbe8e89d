using FusePlayer.Models;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// The inputs one incomplete-collection pass captures when it starts (see
    /// ApplyCollectionFilter): the pass compares them with the window's current inputs before
    /// publishing, so a newer pass wins.
    /// </summary>
    private sealed partial class CollectionFilterState
    {
        // state
        internal MainWindow owner = null!;
        internal CancellationToken token;
        internal int generation;
        internal int revision;
        internal MediaLibraryData library = null!;
        internal string libraryType = string.Empty;
        internal DateOnly day;
        internal string[] filesInput = [];
        internal IReadOnlyDictionary<string, TmdbMediaMetadata> metadataInput = null!;
        internal CollectionLocalFile[] files = [];
        internal MediaLibraryData localLibrary = null!;
        internal Dictionary<string, CollectionGroupCache> reusable = null!;
    }
}
