/*
 * Builds the season and episode layout of a local series from library files, and works out which
 * stored user state (hidden, watchlist) applies to a film, series, season or episode path.
 * GetLocalSeriesEntries picks an anchor file and derives a display group or organization key from
 * it. It then returns a cached projection or builds one with ProjectLocalSeriesEntries, which
 * numbers seasons and episodes and fills numbering gaps. The user-state helpers map a path to the
 * path whose state stands for it, then layer season-level and episode-level hidden state on top
 * for the "Masqués" filter. Saving the media-information preference runs on the background
 * scheduler behind a revision counter, so a superseded toggle neither saves nor rolls back.
 */
using System.IO;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Returns the local entries of one series, keyed by the anchor path (referencePath, else the
    /// open detail path); results are memoized in _localSeriesProjections until any key input or
    /// store revision changes.
    /// </summary>
    private IReadOnlyList<LocalSeriesEntry> GetLocalSeriesEntries(int seriesId, string? referencePath = null,
        MediaLibraryData? libraryOverride = null)
    {
        var library = libraryOverride ?? _selectedMediaLibrary;
        GetLibraryCardSnapshot(libraryOverride, out var files, out var metadataByFile);
        var anchor = referencePath ?? _libraryDetailMediaPath;
        if (!string.IsNullOrWhiteSpace(anchor) && Directory.Exists(anchor))
        {
            // A directory anchor is replaced by the first snapshot file under it; the trailing
            // separator keeps "Show" from matching "Show 2". If no file is found, the directory
            // itself stays the anchor.
            anchor = files.FirstOrDefault(path =>
                path.StartsWith(anchor.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ?? anchor;
        }
        var group = string.IsNullOrWhiteSpace(anchor) ? null :
            GetLibrarySeriesDisplayGroupKey(anchor, metadataByFile.GetValueOrDefault(anchor),
                true, library);
        var organizationKey = library == null || anchor == null ? null :
            SeriesOrganizationKey(anchor, metadataByFile.GetValueOrDefault(anchor), library);
        // An organization key only takes over file selection when the store actually holds an
        // organization for it.
        var organizationActive = organizationKey != null && SeriesOrganizationStore.Get(organizationKey) != null;
        // A cache hit needs the same files and metadata snapshot, the same library instance,
        // series id, organization key, group (case-insensitive) and both store revisions, so
        // bumping either revision forces a rebuild.
        var cached = _localSeriesProjections.FirstOrDefault(item =>
            item.Files == files && item.Metadata == metadataByFile && ReferenceEquals(item.Library, library) &&
            item.SeriesId == seriesId && item.OrganizationRevision == SeriesOrganizationStore.Revision &&
            item.OrganizationKey == organizationKey &&
            item.DetailsRevision == SeriesOrganizationDetailsStore.Revision &&
            string.Equals(item.Group, group, StringComparison.OrdinalIgnoreCase));
        if (cached != null) return cached.Entries;
        // Candidates are deduplicated case-insensitively and limited to media extensions, then
        // kept by the first rule that applies: same organization key, else same display group,
        // else metadata whose TMDB series id equals seriesId.
        var entries = ProjectLocalSeriesEntries(files.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => MediaExtensions.Contains(Path.GetExtension(path)))
            .Where(path => organizationActive
                ? SeriesOrganizationKey(path, metadataByFile.GetValueOrDefault(path), library) == organizationKey
                : group != null
                ? string.Equals(GetLibrarySeriesDisplayGroupKey(path, metadataByFile.GetValueOrDefault(path),
                    true, library), group, StringComparison.OrdinalIgnoreCase)
                : metadataByFile.TryGetValue(path, out var metadata) && GetSeriesTmdbId(metadata) == seriesId)
            .ToArray(), metadataByFile, library, group);
        // Bounded at 32 entries; the oldest inserted is evicted, and hits do not refresh position.
        if (_localSeriesProjections.Count >= 32) _localSeriesProjections.RemoveAt(0);
        _localSeriesProjections.Add(new LocalSeriesProjection(
            files, metadataByFile, library, group, organizationKey, seriesId, SeriesOrganizationStore.Revision, SeriesOrganizationDetailsStore.Revision, entries));
        // Only distinct season numbers are needed here, for the trace summary.
        var counts = entries.Select(item => item.SeasonNumber).Distinct().ToArray();
        UiPerformanceTrace.Event("SERIES_LOCAL_STRUCTURE",
            $"series={seriesId} group={group} " +
            $"seasons={counts.Length} files={entries.Length} " +
            $"zero_episodes={entries.Count(item => item.EpisodeNumber == 0)} " +
            $"specials={entries.Count(item => item.SeasonNumber == 0)}");
        return entries;
    }

    /// <summary>
    /// Assigns each file a season, an episode number and a season label, then sorts the rows and
    /// hands them to the organization projection; readFileStamps is passed on when metadata must be
    /// created.
    /// </summary>
    internal static LocalSeriesEntry[] ProjectLocalSeriesEntries(IEnumerable<string> candidates,
        IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile, MediaLibraryData? library, string? group,
        bool readFileStamps = true)
    {
        // Natural ordering makes gap-filled episode numbers follow file order, e.g. "ep2" before
        // "ep10".
        var files = candidates.OrderBy(path => path, NaturalPathComparer.Instance).ToArray();
        var rows = new List<LocalSeriesEntry>(files.Length);
        var occupied = new Dictionary<int, HashSet<int>>();
        var customIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var usedViewIds = new HashSet<int>();
        // The ToArray at the end forces this first pass over every file, so occupied holds every
        // explicit episode number before any gap is filled below.
        var projected = files.Select(path =>
        {
            metadataByFile.TryGetValue(path, out var cached);
            // Missing metadata becomes a bare record without a library, or a locally built one
            // with a library.
            var metadata = cached ?? (library is null ? new TmdbMediaMetadata { FilePath = path }
                : CreateLocalSeriesMetadata(path, library, readFileStamps));
            var isEpisode = TryGetSeriesSeasonEpisode(path, out var fileSeason, out var fileEpisode);
            var hasSeason = TryGetSeriesSeasonNumber(path, out var folderSeason);
            // Custom season folders are looked up only when the path has no numbered season.
            var customFolder = hasSeason ? null : GetCustomLocalSeasonFolder(path, library, group);
            var customSeasonId = 0;
            // Each custom folder name gets one id per call; hash collisions between different
            // names are resolved by incrementing until the id is unused.
            if (customFolder != null && !customIds.TryGetValue(customFolder, out customSeasonId))
            {
                customSeasonId = CustomSeasonViewId(customFolder);
                while (!usedViewIds.Add(customSeasonId)) customSeasonId++;
                customIds[customFolder] = customSeasonId;
            }
            // Season precedence: numbered season from the path, custom folder id, season from the
            // file's episode tag, non-negative metadata season, else 1. E.g. a path giving season
            // 2 and a file tag S01E05 ends up in season 2.
            var season = hasSeason ? folderSeason : customFolder != null ? customSeasonId :
                isEpisode ? fileSeason : metadata.SeasonNumber is int metadataSeason and >= 0 ? metadataSeason : 1;
            // Episode precedence: file episode tag, episode parsed from the bare file name,
            // non-negative metadata episode, else null to be filled later.
            var episode = isEpisode ? fileEpisode as int?
                : LocalEpisodeStructure.TryEpisodeName(Path.GetFileNameWithoutExtension(path), out var parsedEpisode) ? parsedEpisode
                : metadata.EpisodeNumber is int metadataEpisode and >= 0 ? metadataEpisode : null;
            // Marked special when in a custom folder, when neither the file tag nor metadata
            // supplies an episode, or when metadata disagrees with the computed season or episode
            // (&& binds before ||).
            var special = customFolder != null || !isEpisode && metadata.EpisodeNumber is not >= 0 ||
                          metadata.SeasonNumber != season || metadata.EpisodeNumber != episode;
            var name = customFolder ?? (season == 0 ? LocalizationService.Get("Spéciaux") : LocalizationService.Format("Saison {0}", season));
            if (!occupied.TryGetValue(season, out var used)) occupied[season] = used = new();
            if (episode is int existing) used.Add(existing);
            return (path, metadata, season, episode, name, customFolder, special);
        }).ToArray();
        // Fills null episodes with the lowest free number per season, starting at 1. E.g. season 1
        // holds 1, 2 and 4 plus two unnumbered files: they get 3 and 5.
        var nextByGroup = new Dictionary<int, int>();
        foreach (var item in projected)
        {
            var resolved = item.episode;
            if (resolved is null)
            {
                var next = nextByGroup.GetValueOrDefault(item.season, 1);
                while (occupied[item.season].Contains(next)) next++;
                resolved = next;
                occupied[item.season].Add(next);
                nextByGroup[item.season] = next + 1;
            }
            rows.Add(new LocalSeriesEntry(item.path, item.metadata, item.season, resolved.Value, item.name,
                item.customFolder != null, item.special));
        }
        // Numbered seasons come first in season order, custom seasons after them by name; within a
        // season rows go by episode number, then natural path.
        return ApplySeriesOrganizationProjection(
            rows.OrderBy(item => item.CustomSeason ? 1 : 0).ThenBy(item => item.CustomSeason ? 0 : item.SeasonNumber).ThenBy(item => item.SeasonName, NaturalTextComparer.Instance).ThenBy(item => item.EpisodeNumber).ThenBy(item => item.Path, NaturalPathComparer.Instance).ToArray(),
            library, group);
    }

    /// <summary>
    /// Returns the folder name that acts as an unnumbered season for a file, or null. If the
    /// deepest library root containing the file is the group itself, the first relative component
    /// is the season folder; otherwise the first is the series folder and the second the season.
    /// E.g. root D:\Series, file D:\Series\Show\Extras\a.mkv, other group: offset 1, parts [Show,
    /// Extras, a.mkv], result "Extras". A file sitting directly in that folder yields null, as do
    /// resolution, language and codec tags.
    /// </summary>
    private static string? GetCustomLocalSeasonFolder(string path, MediaLibraryData? library, string? group)
    {
        if (library == null || group == null) return null;
        var full = Path.GetFullPath(path);
        var root = library.Folders.Where(static folder => !string.IsNullOrWhiteSpace(folder))
            .Select(static folder => Path.GetFullPath(folder).TrimEnd('\\', '/'))
            .Where(folder => full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static folder => folder.Length).FirstOrDefault();
        if (root == null) return null;
        var relative = Path.GetRelativePath(root, full).Split('\\', '/');
        var firstFolder = "folder:" + NormalizeLibraryDuplicateText(Path.GetFileName(root)).ToLowerInvariant();
        var offset = string.Equals(firstFolder, group, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        if (relative.Length <= offset + 1) return null;
        var name = relative[offset];
        return System.Text.RegularExpressions.Regex.IsMatch(name,
            @"^(?:\d{3,4}p|4k|2160p|VO|VF|VOSTFR|MULTI|x26[45]|HEVC)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? null : name;
    }

    /// <summary>
    /// Stable id for a custom season name, case-insensitive through normalization and upper-casing;
    /// the range 1,000,000 to 1,000,999,999 stays clear of ordinary season numbers and fits in an
    /// int.
    /// </summary>
    private static int CustomSeasonViewId(string name)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name.Normalize().ToUpperInvariant()));
        return 1_000_000 + (int)(BitConverter.ToUInt32(hash, 0) % 1_000_000_000);
    }

    /// <summary>
    /// When a library root's folder name matches the series title (after normalization) and the
    /// path has no numbered season, returns that root's normalized lowercase name; otherwise null.
    /// </summary>
    private static string? GetCustomSeriesRootGroup(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata)
    {
        if (library == null || metadata == null || TryGetSeriesSeasonNumber(path, out _)) return null;
        var seriesTitle = NormalizeSeriesComparisonTitle(EpisodeTitleResolver.SeriesTitle(string.IsNullOrWhiteSpace(metadata.MatchedQuery) ? metadata.DisplayTitle : metadata.MatchedQuery));
        if (seriesTitle.Length == 0) return null;
        var root = library.Folders.Where(static folder => !string.IsNullOrWhiteSpace(folder))
            .Select(static folder => Path.GetFullPath(folder).TrimEnd('\\', '/'))
            .Where(folder => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(NormalizeSeriesComparisonTitle(Path.GetFileName(folder)), seriesTitle, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static folder => folder.Length).FirstOrDefault();
        return root is null ? null : NormalizeLibraryDuplicateText(Path.GetFileName(root)).ToLowerInvariant();
    }

    /// <summary>
    /// Looks the season up in the open detail seasons and prefers Name over SortTitle.
    /// </summary>
    private string GetLocalSeasonDisplayName(int season) =>
        GetSeasonPresentationTitle(
            _libraryDetailSeasons.FirstOrDefault(item => item.SeasonNumber == season), season, preferSortTitle: false);

    /// <summary>
    /// Uses the stored title when the season is user-edited or a local custom season, or when it is
    /// neither generated nor one of two untouched default "Specials" placeholders; otherwise falls
    /// back to a localized label. Blank stored titles also fall back.
    /// </summary>
    private static string GetSeasonPresentationTitle(TmdbSeriesSeasonMetadata? season, int number,
        bool preferSortTitle = true)
    {
        if (season != null && (season.IsUserEdited || season.IsLocalCustomSeason ||
            !(season.HasGeneratedName ||
            (number == 0 &&
            ((season.Name == "Épisodes spéciaux" || season.Name == "Specials") &&
             season.SortTitle == season.Name && season.PosterSource == SeasonPosterSource.None &&
             string.IsNullOrWhiteSpace(season.PosterRemotePath) &&
             string.IsNullOrWhiteSpace(season.PosterLocalPath) &&
             string.IsNullOrWhiteSpace(season.AirDate) &&
             string.IsNullOrWhiteSpace(season.Overview) &&
             (season.SourceData is not { Count: > 0 }) ||
             number == 0 && season.Name == "Specials" &&
             season.SortTitle == "Épisodes spéciaux" && string.IsNullOrWhiteSpace(season.AirDate) &&
             string.IsNullOrWhiteSpace(season.Overview) && string.IsNullOrWhiteSpace(season.PosterRemotePath))))))
        {
            if (preferSortTitle && !string.IsNullOrWhiteSpace(season.SortTitle)) return season.SortTitle;
            if (!string.IsNullOrWhiteSpace(season.Name)) return season.Name;
        }

        return number == 0
            ? LocalizationService.GetKey("Library.Season.Specials")
            : LocalizationService.Format("Saison {0}", number);
    }
    private bool _showAdditionalMediaInformation => _mediaInformationPreference.ShowAdditionalInformation;

    /// <summary>
    /// Records the saved value as the last persisted one; each later change starts an unawaited
    /// save.
    /// </summary>
    private void RestoreMediaInformationPreference(bool savedValue)
    {
        _lastSavedAdditionalMediaInformation = savedValue;
        _mediaInformationPreference.Initialize(savedValue, value =>
        {
            _ = SaveMediaInformationPreferenceAsync(value);
        });
    }

    private async Task SaveMediaInformationPreferenceAsync(bool value)
    {
        // Each call takes a new revision, so only the most recent toggle is acted on.
        var revision = Interlocked.Increment(ref _mediaInformationPreferenceRevision);
        var saved = false;
        try
        {
            saved = await _backgroundTaskScheduler.Schedule("settings.media-information",
                BackgroundWorkPriority.Interaction, BackgroundResource.Disk, _ =>
                {
                    lock (_sessionSaveLock)
                    {
                        // A newer toggle has superseded this one; returning true avoids a
                        // rollback, since the newer save decides.
                        if (revision != Volatile.Read(ref _mediaInformationPreferenceRevision)) return true;
                        // Saving is refused while closing, before startup is ready, around a
                        // backup restoration, or in safe mode without approval; false triggers the
                        // rollback below.
                        if (_isClosing || !_applicationStartupReady ||
                            QuabenorBackupService.RestorationInProgress ||
                            QuabenorBackupService.RestorationAppliedThisProcess ||
                            (_safeMode.IsSafeMode && !_safeModeSettingsApproved)) return false;
                        if (!_sessionStore.SaveMediaInformationPresentation(value)) return false;
                        _lastSavedAdditionalMediaInformation = value;
                        // Signals that persisted session state changed.
                        Interlocked.Increment(ref _sessionSynchronousSaveGeneration);
                        return true;
                    }
                });
        }
        catch (Exception error)
        {
            // A failed save leaves saved false, so the previous choice is restored below.
            UiPerformanceTrace.Event("MEDIA_INFORMATION_PREFERENCE_SAVE_FAILED", error.GetType().Name);
        }
        // Nothing is restored or shown while closing or when a newer toggle exists.
        if (_isClosing || revision != Volatile.Read(ref _mediaInformationPreferenceRevision)) return;
        if (!saved)
        {
            _mediaInformationPreference.Restore(_lastSavedAdditionalMediaInformation);
            ShowToast(LocalizationService.Get("Le choix d’informations supplémentaires n’a pas pu être enregistré. Le choix précédent est conservé."));
        }
    }

    /// <summary>
    /// "Masqués" shows only hidden items; every other filter excludes hidden ones, and "À regarder"
    /// also requires the watchlist flag.
    /// </summary>
    private static bool MatchesDisplayUserState(MediaUserState state, string displayFilter)
    {
        if (displayFilter == "Masqués") return state.Hidden;
        if (state.Hidden) return false;
        return displayFilter != "À regarder" || state.Watchlist;
    }

    /// <summary>
    /// Maps a path to the path whose stored state represents it for the given selection kind.
    /// </summary>
    private string ResolveMediaUserStatePath(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata = null, LibrarySelectionKind kind = LibrarySelectionKind.Media)
    {
        if (kind == LibrarySelectionKind.Episode) return path;
        if (kind == LibrarySelectionKind.Season)
        {
            // A season is its own directory, or the parent of a file when that parent parses as a
            // season directory.
            if (Directory.Exists(path)) return path;
            var parent = Path.GetDirectoryName(path);
            return !string.IsNullOrWhiteSpace(parent) &&
                TryParseSeriesSeasonDirectoryName(Path.GetFileName(parent), out _) ? parent : path;
        }
        // A film's versions share the state of the work's canonical version.
        if (!IsSeriesMedia(metadata, library)) return _mediaRepository.GetMovieWork(path)?.Canonical?.Path ?? path;
        // Flat series layouts keep per-path state.
        if (GetSeriesFolderIdentityKey(path, library)?.StartsWith("flat:", StringComparison.Ordinal) == true) return path;
        var represented = ResolveSeriesRepresentedLocation(path, library);
        return Directory.Exists(represented) ? represented : path;
    }

    private MediaUserState GetMediaUserState(string path, MediaLibraryData? library = null,
        TmdbMediaMetadata? metadata = null, LibrarySelectionKind kind = LibrarySelectionKind.Media) =>
        _mediaRepository.GetUserState(ResolveMediaUserStatePath(path, library, metadata, kind));

    private string? GetSeriesSeasonStatePath(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata)
    {
        if (!IsSeriesMedia(metadata, library)) return null;
        var seasonPath = Path.GetDirectoryName(path);
        return !string.IsNullOrWhiteSpace(seasonPath) && TryParseSeriesSeasonDirectoryName(
            Path.GetFileName(seasonPath), out _) ? seasonPath : null;
    }

    /// <summary>
    /// Hidden state is checked from broadest to narrowest: represented item, then season folder,
    /// then the file itself; when none is hidden, the represented state is returned, including its
    /// watchlist flag.
    /// </summary>
    private MediaUserState GetPresentationUserState(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata)
    {
        var represented = GetMediaUserState(path, library, metadata);
        if (represented.Hidden) return represented;
        var seasonPath = GetSeriesSeasonStatePath(path, library, metadata);
        if (seasonPath != null && _mediaRepository.GetUserState(seasonPath) is { Hidden: true } season) return season;
        var concrete = _mediaRepository.GetUserState(path);
        return concrete.Hidden ? concrete : represented;
    }

    private bool IsMediaHidden(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata = null, LibrarySelectionKind kind = LibrarySelectionKind.Media) =>
        kind == LibrarySelectionKind.Media ? GetPresentationUserState(path, library, metadata).Hidden :
        GetMediaUserState(path, library, metadata, kind).Hidden;

    /// <summary>
    /// In the hidden view of a series library, when the series itself is visible, returns a season
    /// or episode selection entry so the options act on what is actually hidden.
    /// </summary>
    private object? GetMediaOptionsTag(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata, object? ordinaryTag)
    {
        if (CurrentLibraryStatusFilterKey() != "Masqués" || library is null ||
            !IsSeriesLibrary(library.Type) ||
            GetMediaUserState(path, library, metadata).Hidden) return ordinaryTag;
        var seasonPath = GetSeriesSeasonStatePath(path, library, metadata);
        if (seasonPath != null && _mediaRepository.GetUserState(seasonPath).Hidden)
            return new LibrarySelectionEntry(path, library, metadata, LibrarySelectionKind.Season);
        return _mediaRepository.GetUserState(path).Hidden ? new LibrarySelectionEntry(
            path, library, metadata, LibrarySelectionKind.Episode) : ordinaryTag;
    }

    /// <summary>
    /// Same conditions as the options tag; the label names the hidden season folder or episode
    /// after the series title.
    /// </summary>
    private string? GetHiddenChildDisplayTitle(string path, MediaLibraryData? library,
        TmdbMediaMetadata? metadata)
    {
        if (CurrentLibraryStatusFilterKey() != "Masqués" || library is null ||
            !IsSeriesLibrary(library.Type) ||
            GetMediaUserState(path, library, metadata).Hidden) return null;
        var title = GetLibraryCardTitle(path, metadata, library);
        var seasonPath = GetSeriesSeasonStatePath(path, library, metadata);
        if (seasonPath != null && _mediaRepository.GetUserState(seasonPath).Hidden)
            return title + " — " + Path.GetFileName(seasonPath);
        if (!_mediaRepository.GetUserState(path).Hidden) return null;
        // Episodes with a non-negative number get the playback title; others use the bare file
        // name.
        var episode = metadata?.EpisodeNumber is int number and >= 0
            ? BuildEpisodePlaybackTitle(number, ResolveLibraryEpisodePlaybackName(path, metadata)) :
            Path.GetFileNameWithoutExtension(path);
        return title + " — " + episode;
    }

    /// <summary>
    /// Returns the state shown for a playlist item; default when it has no representative path.
    /// </summary>
    private MediaUserState GetCustomPlaylistUserState(string path)
    {
        var representative = GetCustomPlaylistRepresentativePath(path);
        if (representative == null) return default;
        var library = FindOwningMediaLibrary(representative, null);
        var metadata = GetLibraryCardMetadata(representative, library);
        var kind = File.Exists(path) && metadata?.EpisodeNumber is >= 0
            ? LibrarySelectionKind.Episode
            : Directory.Exists(path) && TryParseSeriesSeasonDirectoryName(Path.GetFileName(path), out _)
            ? LibrarySelectionKind.Season : LibrarySelectionKind.Media;
        // Files use the layered presentation state.
        if (File.Exists(path)) return GetPresentationUserState(path, library, metadata);
        var own = _mediaRepository.GetUserState(path);
        // A visible season directory inherits hidden state from its parent series directory; other
        // directories use their own state.
        if (own.Hidden || kind != LibrarySelectionKind.Season) return own;
        var parent = Path.GetDirectoryName(path);
        return !string.IsNullOrWhiteSpace(parent) && _mediaRepository.GetUserState(parent) is { Hidden: true } seriesState
            ? seriesState : own;
    }
}
