using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed partial class aep
    {
        public string folder;
        public MainWindow mni;
        public MediaLibraryData library;

        internal bool IsBelowFolder(string path)
        {
            // The containment rule is in MediaRenameService.IsBelow, with folder as the parent.
            return MediaRenameService.IsBelow(path, folder);
        }
    }
}
