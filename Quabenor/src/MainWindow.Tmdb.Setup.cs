using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

// TMDB once a token is enabled: the playing media and the libraries that synchronize on their
// own get their metadata; TMDB pages open in the browser.
public partial class MainWindow
{
    /// <summary>
    /// The playing media is synchronized again through its library, so its card and details pick
    /// up TMDB. Nothing happens for media outside every library.
    /// </summary>
    private async Task RefreshCurrentMediaTmdbAsync()
    {
        string? path = _currentMedia?.Location;
        if (string.IsNullOrWhiteSpace(path)) return;
        var library = FindOwningMediaLibrary(path, GetLibraryCardMetadata(path, null));
        if (library is null) return;
        try { await SynchronizeLibraryMediaAsync(path, library); }
        catch (Exception ex) { UiPerformanceTrace.Event("TMDB_CURRENT_REFRESH_FAILED", ex.GetType().Name); }
    }

    /// <summary>The libraries' automatic synchronization is what fetches TMDB metadata.</summary>
    private bool AreTmdbMetadataTogglesActive() => _mediaLibraries.Any(library => library.AutoSynchronize);

    /// <summary>
    /// Synchronizes, one after another, every library that synchronizes on its own. A failure stays
    /// with its library: the others still run and nothing already scanned is undone.
    /// </summary>
    private async Task EnrichKnownLibrariesWithBulkMetadataAsync(string reason, IEnumerable<MediaLibraryData> libraries)
    {
        foreach (var library in libraries.Where(library => library.AutoSynchronize).ToArray())
        {
            if (_isClosing) return;
            try
            {
                UiPerformanceTrace.Event("TMDB_BULK_METADATA", $"reason={reason} library={library.Name}");
                await SynchronizeSingleMediaLibraryAsync(library);
            }
            catch (Exception ex) { UiPerformanceTrace.Event("TMDB_BULK_METADATA_FAILED", $"library={library.Name} error={ex.GetType().Name}"); }
        }
    }

    private void OpenTmdbPage(string url) =>
        OpenExternalApplicationInForeground(
            () => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }),
            "Impossible d’ouvrir la fiche TMDB.", true);
}
