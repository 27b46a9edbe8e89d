/*
 * Holds a folder, its owning window and library, and uses MediaRenameService.IsBelow to test
 * whether a path lies under that folder.
 */
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed partial class FolderContentScope
    {
        public string folder;
        public MainWindow owner;
        public MediaLibraryData library;

        internal bool IsBelowFolder(string path)
        {
            return MediaRenameService.IsBelow(path, folder);
        }
    }
}
