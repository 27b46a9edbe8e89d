/*
 * Gathers the inputs of a physical rename. It loads the media catalogue with each owning library's
 * paths and recent baseline, and maps each media file and path to its post-rename target with
 * MapRenamedPath over operations. It then builds the metadata path moves and runs the repository's
 * preflight validation. Media restored from the operation named by restoreOperationId can be
 * loaded and passed into that validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipFile = System.IO.Compression.ZipFile;
using MessageBox = System.Windows.MessageBox;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed partial class RenameCatalogueScope
    {
        public MainWindow owner;
        public MediaLibraryData[] owners;
        public Dictionary<MediaLibraryData, LibraryRecentBaselineEntry[]> cachedBaselines;
        public IReadOnlyList<PhysicalRenameOperation> operations;
        public Dictionary<string, TmdbMetadataPathMove> scopes;
        public string restoreOperationId;
        public TmdbMetadataPathMove[] atomicMoves;
        public Dictionary<string, string> expected;
        public IReadOnlyList<RenameDisplacedMedia> restored;

        internal (IReadOnlyDictionary<string, TmdbMediaMetadata>, Dictionary<MediaLibraryData, string[]>, Dictionary<MediaLibraryData, LibraryRecentBaselineEntry[]>) LoadCatalogue(CancellationToken cancellationToken)
        {
            // owners must contain no duplicates, since ToDictionary throws on a duplicate key.
            return (owner._mediaRepository.Load(),
                owners.ToDictionary(library => library, LoadLibraryPaths),
                owners.ToDictionary(library => library, LoadRecentBaseline));
        }

        internal string[] LoadLibraryPaths(MediaLibraryData library)
        {
            // A library whose paths can't be loaded by the fast path contributes an empty array
            // instead of failing.
            return owner._mediaRepository.TryLoadLibraryFast(library, out var paths) ? paths : Array.Empty<string>();
        }

        internal LibraryRecentBaselineEntry[] LoadRecentBaseline(MediaLibraryData library)
        {
            // A cached baseline is preferred over the repository's, and the repository's over an
            // empty array.
            return cachedBaselines.TryGetValue(library, out var cached)
                ? cached
                : owner._mediaRepository.TryLoadRecentBaseline(library, out var loaded)
                    ? loaded
                    : Array.Empty<LibraryRecentBaselineEntry>();
        }

        internal (TmdbMediaMetadata Media, string Target) MapMedia(TmdbMediaMetadata item)
        {
            return (item, MapRenamedPath(item.FilePath, operations));
        }

        internal TmdbMetadataPathMove CreateMediaMove((TmdbMediaMetadata Media, string Target) pair)
        {
            var scope = pair.Media.AssociationScope;
            var library = owner.FindOwningMediaLibrary(pair.Media.FilePath, pair.Media);
            // For series libraries the association scope is recomputed from the target's series
            // folder, keeping the old scope when no key is found. Other media keep their scope.
            if (library != null && IsSeriesLibrary(library.Type))
            {
                scope = GetSeriesFolderIdentityKey(pair.Target, library) ?? scope;
            }
            return new TmdbMetadataPathMove(pair.Media.FilePath, pair.Target, scope);
        }

        internal (string Source, string Target) MapPath(string path)
        {
            return (path, MapRenamedPath(path, operations));
        }

        internal TmdbMetadataPathMove CreatePathMove((string Source, string Target) move)
        {
            // A prebuilt move for the source is used as it is, including its own target, instead
            // of the mapped one.
            return scopes.TryGetValue(move.Source, out var scoped)
                ? scoped
                : new TmdbMetadataPathMove(move.Source, move.Target, null);
        }

        internal IReadOnlyList<RenameDisplacedMedia> LoadRestoredMedia(CancellationToken cancellationToken)
        {
            return RenameCatalogueArchive.Load(restoreOperationId);
        }

        internal RenameCatalogueValidation ValidateCatalogue(CancellationToken token)
        {
            // The flag passed after null is true when no restore operation id is set. restored is
            // passed along with the fixed preflight label.
            return owner._mediaRepository.ValidateRenameCatalogue(atomicMoves, expected, token, "preflight", null, restoreOperationId == null, restored);
        }
    }
}
