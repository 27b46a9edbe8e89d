using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Keeps the mini player's picture current. A new media first shows its artwork (or the
    /// fallback); a video frame is then asked of the engine (on a new media, after a seek, and
    /// every second until the video view shows) and loaded by QueueLibraryMiniPlayerFrameLoad,
    /// which reveals the video view once a frame has decoded.
    /// </summary>
    private void RefreshLibraryMiniPlayerFrame(string mediaPath, TmdbMediaMetadata? metadata)
    {
        if (!string.Equals(_libraryMiniPlayerFrameMediaPath, mediaPath, StringComparison.OrdinalIgnoreCase))
        {
            _libraryMiniPlayerFrameMediaPath = mediaPath;
            _libraryMiniPlayerFrameRefreshRequested = true;
            _libraryMiniPlayerLastFrameRequestTick = 0;
            string? artwork = new[] { metadata?.BackdropLocalPath, metadata?.PosterLocalPath }
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
            LibraryMiniPlayerImage.Source = artwork is null ? null : ArtworkCacheService.DecodeImage(artwork, 160);
            LibraryMiniPlayerImageFallback.Visibility = LibraryMiniPlayerImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
        }

        int now = Environment.TickCount;
        bool due = _libraryMiniPlayerFrameRefreshRequested
                   || (LibraryMiniPlayerVideoView.Visibility != Visibility.Visible && now - _libraryMiniPlayerLastFrameRequestTick >= 1000);
        if (!due || _libraryMiniPlayerFrameLoadQueued
            || !MediaLocationsMatch(mediaPath, _mediaPlayer.LoadedLocation) || _mediaPlayer.VideoTrackCount <= 0)
        {
            return;
        }

        _libraryMiniPlayerFrameRefreshRequested = false;
        _libraryMiniPlayerLastFrameRequestTick = now;
        _libraryMiniPlayerFramePath ??= Path.Combine(Path.GetTempPath(), $"Quabenor-MiniPlayer-{Environment.ProcessId}.jpg");
        try
        {
            // The loader waits for a stable, complete file, so an older frame must not stand in.
            File.Delete(_libraryMiniPlayerFramePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        if (_mediaPlayer.SaveVideoFrame(_libraryMiniPlayerFramePath))
        {
            QueueLibraryMiniPlayerFrameLoad(mediaPath);
        }
    }
}
