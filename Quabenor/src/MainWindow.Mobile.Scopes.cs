/*
 * Predicate and factory helpers for mobile playback and offline candidates. MobileTrackScope
 * matches tracks and navigation paths against a requested id and a playback grant.
 * MobileOfflineScope uses the window's watched state and stored progress to pick episodes and
 * build candidates. MobileLaunchScope matches episodes against a launch path.
 */
using System;
using System.Linq;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;

namespace FusePlayer;

public partial class MainWindow
{
    private sealed class MobileTrackScope
    {
        public long? value;
        public MobilePlaybackGrant grant;

        internal bool MatchesRequestedTrack(TrackDescription track)
        {
            // A null requested value never matches, and a negative track id never matches either.
            return track.Id == value && track.Id >= 0;
        }

        internal bool MatchesRequestedTrackId(TrackDescription track)
        {
            return track.Id == value && track.Id >= 0;
        }

        internal bool IsNavigationPath(string path)
        {
            // A grant with no navigation path list matches nothing.
            return grant.NavigationPaths?.Contains(path) == true;
        }
    }

    private sealed class MobileOfflineScope
    {
        public string libraryId;
        public MainWindow owner;
        public MediaLibraryData library;

        internal bool IsRequestedLibrary(MediaLibraryData item)
        {
            // Uses plain string equality, so the key must match libraryId exactly, including case.
            return LibraryIndexStore.GetLibraryKey(item) == libraryId;
        }

        internal MobileOfflineCandidate CreateCandidate(string candidate, string edition = null)
        {
            // Media with no stored progress get 0 ticks as their progress time.
            owner._libraryMediaProgress.TryGetValue(candidate, out var progress);
            return new MobileOfflineCandidate(
                owner.CaptureMobileResume(new MobileMediaLaunch(library, candidate)),
                edition,
                progress != null ? progress.UpdatedUtc.Ticks : 0L);
        }

        internal MobileOfflineCandidate CreateVersionCandidate(MovieVersionData version)
        {
            return CreateCandidate(version.Path, version.DisplayLabel);
        }

        internal bool HasUnwatchedEpisode(IGrouping<(int, string), LocalSeriesEntry> group)
        {
            // True only when no episode in the group has been watched.
            return !group.Any(IsEpisodeWatched);
        }

        internal bool IsEpisodeWatched(LocalSeriesEntry episode)
        {
            return owner.IsLibraryMediaWatched(episode.Path);
        }

        internal LocalSeriesEntry PickStartedEpisode(IGrouping<(int, string), LocalSeriesEntry> group)
        {
            // Ordering a bool descending puts episodes with progress first and keeps group order
            // among equals. The result is the first started episode, or the first episode if none
            // has started. An empty group makes First throw.
            return group.OrderByDescending(HasEpisodeProgress).First();
        }

        internal bool HasEpisodeProgress(LocalSeriesEntry episode)
        {
            return owner._libraryMediaProgress.TryGetValue(episode.Path, out var progress) && progress.PositionMilliseconds > 0L;
        }

        internal bool IsEpisodeStarted(LocalSeriesEntry episode)
        {
            return owner._libraryMediaProgress.TryGetValue(episode.Path, out var progress) && progress.PositionMilliseconds > 0L;
        }

        internal DateTime GetEpisodeProgressTime(LocalSeriesEntry episode)
        {
            // Indexes the dictionary directly, so the path must already have a progress entry, for
            // example after filtering with IsEpisodeStarted; otherwise it throws.
            return owner._libraryMediaProgress[episode.Path].UpdatedUtc;
        }

        internal MobileOfflineCandidate CreateEpisodeCandidate(LocalSeriesEntry episode)
        {
            return CreateCandidate(episode.Path, null);
        }
    }

    private sealed class MobileLaunchScope
    {
        public MobileMediaLaunch launch;

        internal bool IsLaunchedEpisode(LocalSeriesEntry episode)
        {
            return MediaLocationsMatch(episode.Path, launch.Path);
        }
    }
}
