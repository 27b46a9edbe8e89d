using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

// Window: per-media playback choices, the banner of the latest journaled operation, and
// presentations kept in step with repository changes.
public partial class MainWindow
{
    // state
    private Dictionary<string, MediaPlaybackPreferenceData> _mediaPlaybackPreferences = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Remembers the tracks, delays and framing of the playing media, when the user asked for
    /// media settings to be remembered. The session saves the table.
    /// </summary>
    private void SaveCurrentMediaPlaybackPreferences()
    {
        if (!_rememberMediaSettings || _currentMedia is not { } media)
        {
            return;
        }

        _mediaPlaybackPreferences[media.Location] = new MediaPlaybackPreferenceData
        {
            AudioTrack = _mediaPlayer.AudioTrack,
            SubtitleTrack = _mediaPlayer.Spu,
            VideoSyncMilliseconds = _videoSyncMilliseconds,
            AudioSyncMilliseconds = _audioSyncMilliseconds,
            SubtitleSyncMilliseconds = _subtitleSyncMilliseconds,
            VideoZoom = _videoZoom,
            VideoPanX = _videoPanX,
            VideoPanY = _videoPanY,
            SavedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Gives the engine back the tracks, delays and framing remembered for the media that has just
    /// opened (on its first restart); nothing changes for a media without remembered settings.
    /// </summary>
    private void ApplyMediaPlaybackPreferences()
    {
        if (!_rememberMediaSettings || _currentMedia is not { } media
            || !_mediaPlaybackPreferences.TryGetValue(media.Location, out var saved))
        {
            return;
        }

        _mediaPlayer.SetAudioTrack(saved.AudioTrack);
        _mediaPlayer.SetSpu(saved.SubtitleTrack);
        if (_mediaPlayer.SetTrackSynchronization(saved.VideoSyncMilliseconds, saved.AudioSyncMilliseconds, saved.SubtitleSyncMilliseconds))
            (_videoSyncMilliseconds, _audioSyncMilliseconds, _subtitleSyncMilliseconds) =
                (saved.VideoSyncMilliseconds, saved.AudioSyncMilliseconds, saved.SubtitleSyncMilliseconds);
        if (_mediaPlayer.SetVideoZoom(saved.VideoZoom))
            _videoZoom = saved.VideoZoom;
        if (_mediaPlayer.SetVideoPan(saved.VideoPanX, saved.VideoPanY))
            (_videoPanX, _videoPanY) = (saved.VideoPanX, saved.VideoPanY);
    }

    /// <summary>Shows the banner for a finished operation, with Undo when the journal allows it.</summary>
    private void ShowLatestOperation(string operationId)
    {
        if (_operationJournal.Get(operationId) is not { } entry)
        {
            return;
        }

        OperationBannerText.Text = OperationJournalDisplay.Description(entry);
        OperationUndoButton.Tag = entry.Id;
        OperationUndoButton.Content ??= LocalizationService.Get("Annuler");
        OperationUndoButton.Visibility = entry.Undoable ? Visibility.Visible : Visibility.Collapsed;
        OperationBanner.Visibility = Visibility.Visible;
        _operationBannerTimer.Stop();
        _operationBannerTimer.Interval = TimeSpan.FromSeconds(8);
        _operationBannerTimer.Start();
    }

    /// <summary>A change to the playing file's record resolves its playback context again.</summary>
    private void RefreshCurrentPlaybackContext(MediaRepositoryChange change)
    {
        if (_currentIndex < 0 || _currentIndex >= Playlist.Count)
        {
            return;
        }

        var item = Playlist[_currentIndex];
        bool concernsCurrent = change.Kind is "external" or "restore"
                               || MediaLocationsMatch(change.FilePath, item.Location)
                               || change.Paths?.Any(path => MediaLocationsMatch(path, item.Location)) == true;
        if (!concernsCurrent)
        {
            return;
        }

        item.PlaybackContext = null;
        ResolvePlaylistPlaybackContext(item, "repository_" + change.Kind);
        // The series (and so the skip rules) may have changed with the metadata.
        InvalidateChapterSkipPlan();
    }

    private Task RefreshRepositoryPresentationsAsync() => RefreshLibraryMediaRepositoryAsync();

    /// <summary>
    /// The episodes of a series library grouped by display group, folder group and TMDB series,
    /// built once per snapshot of files and metadata (compared by reference).
    /// </summary>
    private LibrarySeriesEpisodeIndex GetLibrarySeriesEpisodeIndex(
        MediaLibraryData library,
        string[] files,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile)
    {
        if (_librarySeriesEpisodeIndexes.TryGetValue(library, out var cached)
            && ReferenceEquals(cached.Files, files)
            && ReferenceEquals(cached.Metadata, metadataByFile))
        {
            return cached;
        }

        static Dictionary<string, string[]> Group(IEnumerable<(string? Key, string Path)> pairs)
            => pairs.Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .GroupBy(pair => pair.Key!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.Path).ToArray(), StringComparer.OrdinalIgnoreCase);

        var entries = files.Select(path => (Path: path, Metadata: metadataByFile.GetValueOrDefault(path))).ToArray();
        var index = new LibrarySeriesEpisodeIndex(
            files,
            metadataByFile,
            Group(entries.Select(entry => (GetLibrarySeriesDisplayGroupKey(entry.Path, entry.Metadata, true, library), entry.Path))),
            Group(entries.Select(entry => (GetSeriesFolderGroupKey(entry.Path, library), entry.Path))),
            entries.Select(entry => (Id: entry.Metadata is null ? 0 : GetSeriesTmdbId(entry.Metadata), entry.Path))
                .Where(pair => pair.Id > 0)
                .GroupBy(pair => pair.Id)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.Path).ToArray()));
        _librarySeriesEpisodeIndexes[library] = index;
        return index;
    }

    /// <summary>
    /// Trims the prepared thumbnails to the cache profile's limit, oldest first (once, by the first
    /// worker of a session). The newest keepRecentItems files are never removed. Returns how many
    /// files went.
    /// </summary>
    private static int TrimProjectedArtworkSupport(int keepRecentItems, bool initialWorker)
    {
        if (!initialWorker || Interlocked.Exchange(ref _projectedArtworkTrimmed, 1) == 1)
        {
            return 0;
        }

        var policy = CacheProfileService.Current;
        var directory = LibraryThumbnailStore.DirectoryPath;
        if (policy.ProtectOwnedMediaData || !System.IO.Directory.Exists(directory))
        {
            return 0;
        }

        var limit = Math.Min(LibraryThumbnailStore.MaximumCacheBytes, policy.MaxCacheBytes ?? long.MaxValue);
        int removed = 0;
        try
        {
            var files = new System.IO.DirectoryInfo(directory).EnumerateFiles("*.jpg")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray();
            long total = files.Sum(file => file.Length);
            // Oldest first, sparing the newest keepRecentItems files.
            foreach (var file in files.Skip(Math.Max(0, keepRecentItems)).Reverse())
            {
                if (total <= limit * 0.9)
                {
                    break;
                }

                long size = file.Length;
                try
                {
                    file.Delete();
                    total -= size;
                    removed++;
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
        }

        return removed;
    }

    // state
    private static int _projectedArtworkTrimmed;

    /// <summary>Brings back the warmed-artwork tracker saved by earlier runs (once per run).</summary>
    private static void RestoreTrackerImages() => HeroCarouselService.Restore();
}
