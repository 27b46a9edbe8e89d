/*
 * Lets a phone client drive the desktop player and read its state. Each request first checks that
 * it still matches the live player, and queue commands check a revision hash, so stale commands
 * are refused with null, "changed" or "busy" instead of acting on other media. ApplyMobilePlayback
 * applies transport commands. LaunchMobileMedia and SelectMobileQueue start playback. The Capture
 * methods build snapshots. Resume previews and queue snapshots carry SHA-256 revisions that change
 * when the underlying state changes. The class shares the window's player, playlist and library
 * fields, so these methods read whatever the desktop UI last set.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;
using static FusePlayer.Services.LocalAccounts;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Operable means a phone playback context exists and the player is playing, paused or in a
    /// provisional seek. Opening, ended and stopped states do not count; a stopped but resumable
    /// player is checked separately by CanResumeStoppedMobilePlayer.
    /// </summary>
    private bool CanOperateMobilePlayer() => HasMobilePlaybackContext() && _mediaPlayer.State is PlaybackState.Playing or PlaybackState.Paused or PlaybackState.SeekingProvisional;

    /// <summary>
    /// Returns null when the command was built for different media or a different library set. That
    /// happens when the media instance, playback id, playlist path (compared case-insensitively) or
    /// library id order differs from the snapshot. Otherwise it applies the action and returns a
    /// fresh state. An unknown or null action changes nothing and just reports state.
    /// </summary>
    internal MobilePlayerState? ApplyMobilePlayback(MobilePlaybackSnapshot expected, MobilePlaybackGrant grant, string action, long? value)
    {
        if ((!CanOperateMobilePlayer() && !CanResumeStoppedMobilePlayer()) || !ReferenceEquals(_mobilePlaybackMedia, _currentMedia) || _mobilePlaybackId != expected.PlaybackId || !string.Equals(Playlist[_currentIndex].Location, expected.Path, StringComparison.OrdinalIgnoreCase) || !GetMobileLibraries().Select(library => library.Id).SequenceEqual(expected.Libraries.Select(library => library.Id))) return null;
        // While the player is stopped but resumable, only "play" or a plain state read is allowed;
        // every other action returns null.
        if (action is not (null or "play") && CanResumeStoppedMobilePlayer()) return null;
        switch (action)
        {
            // Resuming from stopped returns the bare false-constructed state rather than a
            // snapshot, because playback restarts after TogglePlayback. Resuming from pause falls
            // through to the normal snapshot.
            case "play": if (_mediaPlayer.IsPaused || CanResumeStoppedMobilePlayer()) { var wasStopped = CanResumeStoppedMobilePlayer(); TogglePlayback(); if (wasStopped) return new MobilePlayerState(false); } break;
            // Pause only toggles when not already paused, so a repeated "pause" cannot resume
            // playback.
            case "pause": if (!_mediaPlayer.IsPaused) TogglePlayback(); break;
            // Seek offsets are in milliseconds; for example, a 10-second rewind setting becomes a
            // relative seek of -10000.
            case "back": SeekRelative(-_rewindSeconds * 1000L); break;
            case "forward": SeekRelative(_forwardSeconds * 1000L); break;
            case "quieter": ChangeVolume(-5); break;
            case "louder": ChangeVolume(5); break;
            // "mute" toggles, while "muted" and "unmute" only act when the state differs, so they
            // are idempotent.
            case "mute": MuteButton_OnClick(this, new RoutedEventArgs()); break;
            case "muted": if (!_isMuted) MuteButton_OnClick(this, new RoutedEventArgs()); break;
            case "unmute": if (_isMuted) MuteButton_OnClick(this, new RoutedEventArgs()); break;
            // Out-of-range or missing values are ignored without failing the request. The slider
            // change then drives the volume.
            case "volume": if (value is >= 0 and <= 125) VolumeSlider.Value = value.Value; break;
            // Seeking needs a value and a known positive length; the target is clamped into [0,
            // Length]. For example, 9000000 against a length of 7200000 seeks to 7200000.
            case "seek": if (value is null || _mediaPlayer.Length <= 0) return null; QueueSeek(Math.Clamp(value.Value, 0, _mediaPlayer.Length), true); NotifyPlaybackJumpInteraction("mobile-seek"); break;
            // Already in the requested mode is a no-op; a transition in progress returns null
            // rather than queueing a second toggle.
            case "fullscreen": if (!_isFullscreen) { if (_fullscreenTransitionInProgress) return null; ToggleFullscreen(); } break;
            case "windowed": if (_isFullscreen) { if (_fullscreenTransitionInProgress) return null; ToggleFullscreen(); } break;
            // The break only runs when the id is listed and the request succeeds; every other path
            // reaches return null.
            case "audio": if (value is not null && _mediaPlayer.AudioTrackDescription.Any(track => track.Id == value.Value) && RequestAudioTrack((int)value.Value)) break; return null;
            // -1 is accepted without looking it up in the subtitle list; other ids must be listed.
            case "subtitles": if (value is not null && (value == -1 || _mediaPlayer.SpuDescription.Any(track => track.Id == value.Value)) && RequestSubtitleTrack((int)value.Value)) break; return null;
            case "next":
            case "previous":
                var previous = action == "previous";
                // Navigation needs ownership plus the matching previous or next permission from
                // the grant.
                if (!grant.IsOwner || (previous ? !grant.Previous : !grant.Next)) return null;
                // FileExists is passed so navigation can consult file existence on disk. A failed
                // navigation returns null.
                if (!(previous ? NavigatePrevious(FileExists) : NavigateNext(FileExists))) return null;
                var mediaChanged = !ReferenceEquals(_mobilePlaybackMedia, _currentMedia);
                UiPerformanceTrace.Event("MOBILE_NAVIGATION", $"action={action} source=desktop_player media_changed={mediaChanged}");
                // When navigation loaded different media, the old playback id no longer applies,
                // so only the bare state is returned.
                if (mediaChanged) return new MobilePlayerState(false);
                break;
            case "stop": StopMenuItem_OnClick(this, new RoutedEventArgs()); break;
        }
        var item = Playlist[_currentIndex];
        var context = item.PlaybackContext;
        // Episodes show the series title when it is non-blank; then Episode carries the item
        // title, but only if it differs from the series title.
        var title = context?.IsEpisode == true && !string.IsNullOrWhiteSpace(context.SeriesTitle) ? context.SeriesTitle : item.Title;
        // A stopped point overrides live values: it reports paused, disables previous and next,
        // and supplies the position and duration.
        var stopped = CurrentStoppedPlaybackPoint;
        return new MobilePlayerState(true)
        {
            PlaybackId = _mobilePlaybackId,
            Title = title,
            Episode = context?.IsEpisode == true && !string.Equals(title, item.Title, StringComparison.Ordinal) ? item.Title : null,
            Accent = MobileAccentColor(),
            Paused = stopped is not null || _mediaPlayer.IsPaused,
            Stopped = stopped is not null,
            Muted = _isMuted,
            Fullscreen = _isFullscreen,
            CanPrevious = stopped is null && grant.Previous,
            CanNext = stopped is null && grant.Next,
            PositionMilliseconds = stopped?.Position ?? SeekAwarePlaybackPosition,
            DurationMilliseconds = stopped?.Duration ?? Math.Max(0, _mediaPlayer.Length),
            Volume = (int)Math.Round(VolumeSlider.Value),
            RewindSeconds = _rewindSeconds,
            ForwardSeconds = _forwardSeconds,
            AudioId = _mediaPlayer.AudioTrack,
            SubtitleId = _mediaPlayer.Spu,
            AudioTracks = MobileTracks(_mediaPlayer.AudioTrackDescription),
            SubtitleTracks = MobileTracks(_mediaPlayer.SpuDescription)
        };
    }

    /// <summary>
    /// Formats the accent brush as #RRGGBB in uppercase hex and drops alpha; for example, R=30,
    /// G=144, B=255 gives "#1E90FF".
    /// </summary>
    private static string MobileAccentColor()
    {
        var color = ThemeService.Brush("IconAccentBrush").Color;
        return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// Drops negative ids and keeps at most 60 tracks. Names that are blank, rooted paths or
    /// contain "://" become a numbered "Piste" label, so file locations are not sent to the phone.
    /// Other names are cut to 160 characters.
    /// </summary>
    private static TrackDescription[] MobileTracks(TrackDescription[] tracks)
        => tracks.Where(track => track.Id >= 0).Take(60).Select(track => new TrackDescription(track.Id, string.IsNullOrWhiteSpace(track.Name) || Path.IsPathRooted(track.Name) || track.Name.Contains("://", StringComparison.Ordinal) ? LocalizationService.Format("Piste {0}", track.Id) : track.Name[..Math.Min(160, track.Name.Length)])).ToArray();

    /// <summary>
    /// Finds the library by its index key. With exactEpisode, the path is accepted as given only if
    /// it is series media. Otherwise the preferred movie version is resolved first and then passed
    /// through series path resolution; a null at either lookup yields null.
    /// </summary>
    internal MobileMediaLaunch? ResolveMobileMediaLaunch(string libraryId, string path, bool exactEpisode = false)
    {
        var library = _mediaLibraries.FirstOrDefault(candidate => LibraryIndexStore.GetLibraryKey(candidate) == libraryId);
        if (library is null) return null;
        if (exactEpisode)
        {
            return IsSeriesMedia(GetLibraryCardMetadata(path, library), library) ? new MobileMediaLaunch(library, path) : null;
        }
        var preferred = _mediaRepository.ResolvePreferredMovieVersion(path);
        return ResolveSeriesPlaybackPath(preferred, null, library) is { } resolved ? new MobileMediaLaunch(library, resolved) : null;
    }

    internal string LaunchMobileMedia(string libraryId, MobileMediaLaunch launch, long? explicitStartPosition = null)
    {
        // The same media already loaded, live or stopped, may be relaunched even while playback
        // startup is busy.
        var sameLoadedMedia = (CanOperateMobilePlayer() || CanResumeStoppedMobilePlayer()) && MediaLocationsMatch(_currentMedia?.Location ?? string.Empty, launch.Path);
        // Any modal, closing, startup, fullscreen transition, opening state, backup or pending
        // rename affecting the path returns "busy".
        if (_isClosing || _displayRefreshCloseInProgress || !_applicationStartupReady || !IsEnabled || _modalDialogDepth > 0 || _settingsDialogOpening || (_playbackStartupBusy && !sameLoadedMedia) || _fullscreenTransitionInProgress || _mediaPlayer.State == PlaybackState.Opening || QuabenorBackupService.IsBusy || _activeRenamePaths.Any(move => IsPathAffectedByPhysicalRename(launch.Path, move))) return "busy";
        // The library must be the very instance in the launch and still have the requested key, so
        // a launch resolved against a replaced library reports "missing".
        if (!_mediaLibraries.Any(library => ReferenceEquals(library, launch.Library) && LibraryIndexStore.GetLibraryKey(library) == libraryId) || !File.Exists(launch.Path)) return "missing";
        // Different media that is live blocks the launch; a stopped player does not.
        if (CanOperateMobilePlayer() && !MediaLocationsMatch(_currentMedia!.Location, launch.Path)) return "busy";
        OpenOrResumeLibraryMedia(launch.Path, launch.Library, playbackOriginOverride: PlaybackLaunchOrigin.FuseLibrary, resumeFromMobile: true, explicitStartPosition: explicitStartPosition);
        return "accepted";
    }

    internal MobileDiagnosticState CaptureMobileDiagnosticState() => new(_applicationStartupReady, _isClosing, CanOperateMobilePlayer() || CanResumeStoppedMobilePlayer(), _mediaPlayer.IsPaused, CanResumeStoppedMobilePlayer());

    /// <summary>
    /// The scope selects the list. "exact" gives one candidate for the path. "file" gives the
    /// versions of a movie. Any other scope gives up to ten episodes of a series starting at the
    /// requested one. Every non-matching case, plus not ready, closing or an unknown library,
    /// returns an empty array.
    /// </summary>
    internal MobileOfflineCandidate[] CaptureMobileOfflineCandidates(string libraryId, string path, string scope)
    {
        if (!_applicationStartupReady || _isClosing) return Array.Empty<MobileOfflineCandidate>();
        var library = _mediaLibraries.FirstOrDefault(candidate => LibraryIndexStore.GetLibraryKey(candidate) == libraryId);
        if (library is null) return Array.Empty<MobileOfflineCandidate>();
        var metadata = GetLibraryCardMetadata(path, library); var series = IsSeriesMedia(metadata, library);
        if (scope == "exact") return new[] { Candidate(path, null) };
        if (scope == "file")
        {
            if (series) return Array.Empty<MobileOfflineCandidate>();
            var work = _mediaRepository.GetMovieWork(path);
            // Without a movie work the path itself is the only candidate. Otherwise available
            // versions are listed preferred first, since true sorts before false descending,
            // capped at 20.
            return work is null ? new[] { Candidate(path, null) } : work.Versions.Where(version => version.IsAvailable).OrderByDescending(version => version.VersionId == work.Preferred?.VersionId).Take(20).Select(version => Candidate(version.Path, version.VersionId)).ToArray();
        }
        if (!series) return Array.Empty<MobileOfflineCandidate>();
        // Plusieurs qualités d’un même épisode occupent la même case : les épisodes restent
        // les entités téléchargées. Le choix exact d’un fichier passe par « Fichier du film ».
        var episodes = GetRegularSeriesPlaybackEntries(GetSeriesTmdbId(metadata), path, library).Where(episode => IsPhoneVideoConversionCandidate(episode.Path)).GroupBy(episode => (episode.SeasonNumber, episode.EpisodeNumber > 0 ? episode.EpisodeNumber.ToString() : episode.Path)).Select(candidates => candidates.OrderByDescending(candidate => string.Equals(NormaliseWatchProgressPath(candidate.Path), NormaliseWatchProgressPath(path), StringComparison.Ordinal)).ThenByDescending(candidate => library.RecentlyAdded?.FirstOrDefault(item => string.Equals(item.Path, candidate.Path, StringComparison.OrdinalIgnoreCase))?.AddedUtc ?? DateTime.MinValue).ThenBy(candidate => GetSeriesVersionPriority(candidate.Path)).ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase).First()).ToArray();
        // GroupBy keeps first-seen order, so episodes stay in series order. Within a group the
        // requested path wins, then the most recently added file, then the lowest version
        // priority, then path order. Episode numbers of zero or less key on the path, so each
        // unnumbered file forms its own group.
        var current = episodes.FirstOrDefault(episode => MediaLocationsMatch(episode.Path, path));
        // If the requested episode is not among the results, the list starts from the first
        // episode.
        var currentIndex = current is null ? 0 : Array.IndexOf(episodes, current);
        return episodes.Skip(currentIndex).Take(10).Select(episode => Candidate(episode.Path, null)).ToArray();
        MobileOfflineCandidate Candidate(string candidatePath, string? versionId)
        {
            // The preview is the resume preview the phone shows; the revision is the progress
            // revision offline progress is checked against, as for the video console.
            var preview = CaptureMobileResume(new MobileMediaLaunch(library, candidatePath));
            // Revision is the progress update time in ticks, or 0 with no progress entry; edition
            // is filled only when a version id is given.
            _libraryMediaProgress.TryGetValue(candidatePath, out var progress);
            var edition = versionId is null ? string.Empty : _mediaRepository.GetMovieWork(candidatePath)?.Versions.FirstOrDefault(version => version.VersionId == versionId)?.DisplayLabel ?? string.Empty;
            return new MobileOfflineCandidate(preview, edition, progress?.UpdatedUtc.Ticks ?? 0);
        }
    }

    internal MobileVideoConsole? CaptureMobileOfflineVideo(string libraryId, string path)
    {
        var candidate = CaptureMobileOfflineCandidates(libraryId, path, "exact").FirstOrDefault();
        // Offline video never offers previous or next.
        return candidate is null ? null : new MobileVideoConsole(candidate.Preview, null, null, _rewindSeconds, _forwardSeconds, candidate.Revision);
    }

    internal MobileQueueSnapshot CaptureMobileQueue()
    {
        var playback = CaptureMobilePlayback();
        // Titles that are blank, rooted or URL-like fall back to the file name without extension;
        // negative durations become 0.
        var entries = Playlist.Select(item => new MobileQueueEntry(item.Id, item.Location, string.IsNullOrWhiteSpace(item.Title) || Path.IsPathRooted(item.Title) || item.Title.Contains("://", StringComparison.Ordinal) ? Path.GetFileNameWithoutExtension(item.Location) : item.Title, Math.Max(0, item.DurationMilliseconds))).ToArray();
        using var identity = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The newline and NUL separators keep id and path boundaries distinct, so reordering or
        // editing any entry changes itemsRevision.
        foreach (var item in entries) identity.AppendData(Encoding.UTF8.GetBytes(item.Id + "\n" + item.Path + "\0"));
        var itemsRevision = Convert.ToHexStringLower(identity.GetCurrentHash());
        // GetCurrentHash does not reset, so the final revision covers the items plus the current
        // index, playback id and mode flags; any of these changing yields "changed" in
        // SelectMobileQueue.
        identity.AppendData(Encoding.UTF8.GetBytes($"{_currentIndex}|{playback.PlaybackId}|{_shufflePlayback}|{_repeatPlaylist}|{_librarySeriesContinuousPlayback}"));
        return new MobileQueueSnapshot(Convert.ToHexStringLower(identity.GetHashAndReset()), itemsRevision, entries,
            _currentMedia is not null && _currentIndex >= 0 && _currentIndex < entries.Length && MediaLocationsMatch(entries[_currentIndex].Path, _currentMedia.Location) ? entries[_currentIndex].Id : null,
            GetMobileLibraries(), _shufflePlayback && !_librarySeriesContinuousPlayback, _repeatPlaylist,
            CurrentStoppedPlaybackPoint is not null ? "Arrêté" : _mediaPlayer.IsPaused ? "En pause" : _mediaPlayer.State == PlaybackState.Playing ? "En lecture" : _mediaPlayer.State == PlaybackState.Ended ? "Terminé" : "Ouvert sur le PC");
    }

    internal string SelectMobileQueue(string bearer, string revision, string itemId)
    {
        // Startup busy only blocks when nothing is live or resumable and playback has not ended.
        if (_isClosing || _displayRefreshCloseInProgress || !_applicationStartupReady || !IsEnabled || _modalDialogDepth > 0 || _settingsDialogOpening || _fullscreenTransitionInProgress || _mediaPlayer.State == PlaybackState.Opening || QuabenorBackupService.IsBusy || (_playbackStartupBusy && !CanOperateMobilePlayer() && !CanResumeStoppedMobilePlayer() && _mediaPlayer.State != PlaybackState.Ended)) return "busy";
        var snapshot = CaptureMobileQueue();
        if (snapshot.Revision != revision) return "changed";
        var index = Array.FindIndex(snapshot.Items, item => item.Id == itemId);
        if (index < 0) return "changed";
        // Authorization sees only the chosen item and the current item. Denial throws rather than
        // returning a status string.
        var access = LocalAccounts.AuthorizeMobileQueue(bearer, snapshot with { Items = snapshot.Items.Where(item => item.Id == itemId || item.Id == snapshot.CurrentId).ToArray() });
        if (!access.CanSelect || !access.Paths.Contains(snapshot.Items[index].Path)) throw new UnauthorizedAccessException();
        var path = snapshot.Items[index].Path;
        // Rename and existence checks run after authorization, so unauthorized callers get no path
        // status.
        if (_activeRenamePaths.Any(move => IsPathAffectedByPhysicalRename(path, move))) return "busy";
        if (!File.Exists(path)) return "missing";
        PlayAt(index, true, false, 0, "manual_selection");
        UiPerformanceTrace.Event("MOBILE_QUEUE_SELECT", $"item={itemId} index={index} source=desktop_playlist");
        return "accepted";
    }

    internal MobileResumePreview CaptureMobileResume(MobileMediaLaunch launch)
    {
        var path = launch.Path;
        var metadata = GetLibraryCardMetadata(path, launch.Library);
        var title = TryBuildEpisodePlaybackTitle(path, metadata, out var displayTitle) ? displayTitle : GetLibraryCardTitle(path, metadata, launch.Library);
        // A preview is active only when the path is the loaded media and the player is live or
        // stopped but resumable.
        var active = MediaLocationsMatch(_currentMedia?.Location ?? string.Empty, path) && (CanOperateMobilePlayer() || CanResumeStoppedMobilePlayer());
        var stopped = active ? CurrentStoppedPlaybackPoint : null;
        long position = 0, duration = GetSavedMediaDuration(path);
        var eligible = false;
        var source = "Windows.MediaRepository";
        var reason = "Aucun point de reprise admissible dans Quabenor Windows.";
        string state;
        if (active)
        {
            // Position prefers the stopped point, then a pending seek target, then player time
            // clamped at 0.
            position = stopped?.Position ?? _pendingSeekTarget ?? Math.Max(0, _mediaPlayer.Time);
            duration = stopped?.Duration ?? Math.Max(0, _mediaPlayer.Length);
            eligible = true;
            source = stopped is null ? "Windows.ActivePlayer" : "Windows.StoppedPlaybackPoint";
            reason = stopped is null ? "Lecture déjà ouverte sur le PC. Reprendre conserve sa position actuelle." : "Point d’arrêt conservé par le lecteur Windows.";
            // For live playback the hashed position is 0, so normal playback progress does not
            // change the revision; a stopped point does.
            state = $"{path}\n{CaptureMobilePlayback().PlaybackId}\n{source}\n{(stopped is null ? 0 : position)}";
        }
        else
        {
            if (!_resumePlayback) reason = "La reprise est désactivée dans les paramètres de Quabenor Windows.";
            else if (TryGetSavedMediaResumePosition(path, out var savedPosition))
            {
                // A saved position outside the skip thresholds makes the preview ineligible, and
                // the position stays 0.
                eligible = !ShouldSkipResumePrompt(savedPosition, duration);
                if (eligible) { position = savedPosition; reason = "Point de reprise enregistré dans Quabenor Windows."; }
                else reason = "Le point enregistré est exclu par les seuils de reprise de Quabenor Windows.";
            }
            _libraryMediaProgress.TryGetValue(path, out var progress);
            // Progress time, watched flag, resume setting and both thresholds are hashed, so
            // changing any of them changes the revision.
            state = $"{path}\n{position}\n{duration}\n{progress?.UpdatedUtc.Ticks ?? 0}\n{progress?.IsWatched}\n{_resumePlayback}\n{_resumePromptStartSkipPercent}\n{_resumePromptEndSkipPercent}";
        }
        return new(launch, title ?? "", Math.Max(0, position), Math.Max(0, duration), eligible, active, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(state))), source, reason);
    }

    /// <summary>
    /// Membership depends on the comparer of EnhancedVideoExtensions.
    /// </summary>
    internal static bool IsPhoneVideoConversionCandidate(string path)
        => EnhancedVideoExtensions.Contains(Path.GetExtension(path));

    internal MobileVideoConsole? CaptureMobileVideoConsole(string libraryId, string path, bool exactEpisode)
    {
        var launch = ResolveMobileMediaLaunch(libraryId, path, exactEpisode);
        if (launch is null) return null;
        var resume = CaptureMobileResume(launch);
        string? previous = null, next = null;
        var metadata = GetLibraryCardMetadata(launch.Path, launch.Library);
        if (IsSeriesMedia(metadata, launch.Library))
        {
            var episodes = GetRegularSeriesPlaybackEntries(GetSeriesTmdbId(metadata), launch.Path, launch.Library);
            // If the path is not found, index is -1 and both neighbours stay null; the first
            // episode has no previous and the last has no next.
            var index = Array.FindIndex(episodes, episode => MediaLocationsMatch(episode.Path, launch.Path));
            if (index > 0) previous = episodes[index - 1].Path;
            if (index >= 0 && index + 1 < episodes.Length) next = episodes[index + 1].Path;
        }
        _libraryMediaProgress.TryGetValue(launch.Path, out var progress);
        return new MobileVideoConsole(resume, previous, next, _rewindSeconds, _forwardSeconds, progress?.UpdatedUtc.Ticks ?? 0);
    }

    /// <summary>
    /// Method-group predicate for NavigatePrevious and NavigateNext.
    /// </summary>
    private static bool FileExists(string path) => File.Exists(path);
}
