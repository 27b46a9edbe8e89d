/*
 * Inside the main window, runs the collection-completeness filter in the background and defines
 * small state holders that later background steps can check or reuse. ApplyCollectionFilter groups
 * the library's local files and reuses cached group results when nothing changed. For other groups
 * it sorts regular episodes into verified and unverified, loads per-series facts, and scores
 * completeness on the scheduler. Back on the caller, it publishes the groups only if no newer run
 * or input change has happened since it started. The other classes hold captured values for
 * audio-alignment checks, season episode lists, series organization and metadata refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private sealed partial class CollectionFilterState
    {
        /// <summary>
        /// Callers cannot await or observe this method, so every failure is caught below. Results
        /// reach the window only through the owner fields written after the staleness check.
        /// </summary>
        internal async void ApplyCollectionFilter()
        {
            try
            {
                // Runs on the background scheduler with the scheduler's token. It returns the
                // per-group results plus any known definitions it read, or null if none were
                // needed.
                Func<CancellationToken, Task<(Dictionary<string, MainWindow.CollectionGroupCache>, Dictionary<int, CollectionSeasonDefinition[]>)>> work = async (CancellationToken scheduledToken) =>
                {
                    // Keys use the same case-insensitive comparer as the GroupBy below, so a group
                    // name maps to one entry whatever its casing.
                    Dictionary<string, MainWindow.CollectionGroupCache> result = new Dictionary<string, MainWindow.CollectionGroupCache>(StringComparer.OrdinalIgnoreCase);
                    // Caches facts per series id for this run, so several groups of one series
                    // load the store once.
                    Dictionary<int, SeriesCollectionFacts> source = new Dictionary<int, SeriesCollectionFacts>();
                    // Read lazily, at most once per run. It stays null when every loaded series
                    // already had complete definitions, and the caller then leaves the
                    // fingerprints untouched.
                    Dictionary<int, CollectionSeasonDefinition[]> knownDefinitions = null;
                    foreach (IGrouping<string, MainWindow.CollectionLocalFile> group in files.GroupBy((MainWindow.CollectionLocalFile file) => file.Group, StringComparer.OrdinalIgnoreCase))
                    {
                        // Each group first waits for the playback budget. Cancellation is checked
                        // after the wait, so a long wait still stops promptly.
                        await owner._backgroundTaskScheduler.WaitForPlaybackBudgetAsync(scheduledToken).ConfigureAwait(false);
                        scheduledToken.ThrowIfCancellationRequested();
                        MainWindow.CollectionLocalFile[] groupFiles = group.ToArray();
                        MainWindow.CollectionGroupCache cached;
                        // A cached result is reused only for the same day and the same files in
                        // the same order. The day is part of the check because the evaluation
                        // below receives it.
                        if (reusable.TryGetValue(group.Key, out cached) && cached.Day == day && cached.Files.SequenceEqual(groupFiles))
                        {
                            result[group.Key] = cached;
                            continue;
                        }
                        List<RegularEpisode> verifiedEpisodes = new List<RegularEpisode>();
                        List<MainWindow.CollectionLocalFile> regularFiles = new List<MainWindow.CollectionLocalFile>();
                        HashSet<int> unverifiedSeasons = new HashSet<int>();
                        bool hasUnnumbered = false;
                        foreach (MainWindow.CollectionLocalFile file in groupFiles)
                        {
                            // Specials are skipped: an explicit season 0, a season-0 folder, a
                            // special folder beside a numbered season folder, or a custom season
                            // folder when there is no numbered one.
                            bool hasSeasonFolder = LocalEpisodeStructure.TrySeason(file.Path, out int folderSeason);
                            if (file.Season == 0 || (hasSeasonFolder && folderSeason == 0)) continue;
                            if (hasSeasonFolder && CollectionHasSpecialFolder(file.Path)) continue;
                            if (!hasSeasonFolder && GetCustomLocalSeasonFolder(file.Path, localLibrary, group.Key) != null) continue;
                            bool hasNumbers = LocalEpisodeStructure.TryNumbers(file.Path, out int nameSeason, out int nameEpisode);
                            // Season precedence is the file's own value, then the folder season,
                            // then the season parsed from the name. Example: Season null in a
                            // "season 2" folder gives 2.
                            int? season = file.Season ?? (hasSeasonFolder ? folderSeason : (hasNumbers ? nameSeason : null));
                            int? episode = file.Episode;
                            // A null season passes this test, so files with no season at all are
                            // still counted as regular, as unnumbered.
                            if (season is not 0)
                            {
                                // Added before the existence check, so a missing or empty file
                                // still contributes its series id but never counts as an owned
                                // episode.
                                regularFiles.Add(file);
                                try
                                {
                                    FileInfo info = new FileInfo(file.Path);
                                    // This continue moves on to the next file, skipping the
                                    // verification below.
                                    if (!info.Exists || info.Length <= 0L) continue;
                                }
                                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                                // Verification needs valid numbers, a positive association
                                // version, an episode id distinct from the series id, and episode
                                // media type. Folder and name numbers, if present, must agree.
                                // Example: metadata S02E05 in a season-3 folder is unverified.
                                bool verified = season is > 0 && episode is >= 0 && file.AssociationVersion > 0 && file.EpisodeId > 0 && file.EpisodeId != file.SeriesId && file.MediaType.Equals("episode", StringComparison.OrdinalIgnoreCase) &&
                                                (!hasSeasonFolder || folderSeason == season) && (!hasNumbers || (nameSeason == season && nameEpisode == episode));
                                if (verified) verifiedEpisodes.Add(new RegularEpisode(season.Value, episode.Value, file.EpisodeId));
                                else if (season is > 0) unverifiedSeasons.Add(season.Value);
                                else hasUnnumbered = true;
                            }
                        }
                        // When the group holds only specials, all its files are used to find the
                        // series id.
                        IEnumerable<MainWindow.CollectionLocalFile> candidates = regularFiles.Count > 0 ? regularFiles : groupFiles.AsEnumerable();
                        // Only positive ids count, deduplicated, so one series spread over many
                        // files gives a single id.
                        int[] seriesIds = candidates.Select((MainWindow.CollectionLocalFile file) => file.SeriesId).Where((int id) => id > 0).Distinct().ToArray();
                        SeriesCollectionFacts facts = null;
                        // Facts load only when exactly one series is found. With zero or several
                        // ids, facts stays null and Evaluate is told the group is ambiguous.
                        if (seriesIds.Length == 1 && !source.TryGetValue(seriesIds[0], out facts))
                        {
                            facts = SeriesCollectionStore.Load(seriesIds[0]);
                            if (facts?.DefinitionsComplete != true)
                            {
                                // Volatile write because this runs on a background thread while
                                // the window reads the flag elsewhere.
                                Volatile.Write(ref owner._collectionUsesKnownDefinitions, 1);
                                knownDefinitions ??= SeriesCollectionStore.ReadKnownDefinitions();
                                // Incomplete or missing stored facts are merged with the known
                                // definitions for that series, if any.
                                facts = SeriesCollectionStore.WithKnownDefinitions(seriesIds[0], facts, knownDefinitions.GetValueOrDefault(seriesIds[0]));
                            }
                            source[seriesIds[0]] = facts;
                        }
                        // Evaluate gets the verified episodes, the ambiguity flag, the day,
                        // unverified seasons and the unnumbered flag, and returns the state,
                        // counts and missing items traced below.
                        SeriesCollectionResult evaluation = SeriesCollectionCompleteness.Evaluate(facts, verifiedEpisodes, seriesIds.Length != 1, day, unverifiedSeasons, hasUnnumbered);
                        result[group.Key] = new MainWindow.CollectionGroupCache(groupFiles, day, evaluation);
                        // Trace of each computed group, with missing episodes formatted as
                        // two-digit SxxExx codes.
                        UiPerformanceTrace.Event("COLLECTION_COMPLETENESS", $"group={group.Key} series={string.Join(',', seriesIds)} state={evaluation.State} owned={evaluation.Owned} expected={evaluation.Expected} exactExpected={evaluation.ExpectedEpisodeSetComplete} missing={evaluation.Missing} " +
                            $"known_seasons={string.Join(',', evaluation.KnownRegularSeasons ?? Array.Empty<int>())} owned_seasons={string.Join(',', evaluation.OwnedRegularSeasons ?? Array.Empty<int>())} missing_seasons={string.Join(',', evaluation.MissingSeasons ?? Array.Empty<int>())} " +
                            $"missing_episodes={string.Join(',', (evaluation.MissingEpisodes ?? Array.Empty<RegularEpisode>()).Select((RegularEpisode item) => $"S{item.Season:D2}E{item.Episode:D2}"))} source={facts?.DefinitionSource} reason={evaluation.Reason}");
                    }
                    return (result, knownDefinitions);
                };
                (Dictionary<string, MainWindow.CollectionGroupCache> groups, Dictionary<int, CollectionSeasonDefinition[]> definitions) = await owner._backgroundTaskScheduler.ScheduleAsync<(Dictionary<string, MainWindow.CollectionGroupCache>, Dictionary<int, CollectionSeasonDefinition[]>)>(
                    "collection.filter", BackgroundWorkPriority.Normal, BackgroundResource.Disk, work, null, token, false, null);
                // Any change since this run began discards the result, so an older run cannot
                // overwrite a newer one. That covers closing, cancellation, generation, library
                // type, revision, file input or metadata reference.
                if (owner._isClosing || token.IsCancellationRequested || generation != owner._collectionGeneration || !string.Equals(library.Type, libraryType, StringComparison.Ordinal) || revision != owner._collectionRevision || filesInput != owner._collectionFilesInput || !ReferenceEquals(metadataInput, owner._collectionMetadataInput))
                {
                    return;
                }
                if (definitions != null)
                {
                    // Fingerprints are replaced only when known definitions were read in this run.
                    owner._knownCollectionFingerprints = definitions.ToDictionary((KeyValuePair<int, CollectionSeasonDefinition[]> pair) => pair.Key, (KeyValuePair<int, CollectionSeasonDefinition[]> pair) => SeriesCollectionStore.DefinitionFingerprint(pair.Value));
                }
                owner._collectionGroups[library] = groups;
                // Rebuilt from scratch each run with a case-insensitive set, so groups that became
                // complete drop out.
                owner._incompleteCollectionGroups = groups.Where((KeyValuePair<string, MainWindow.CollectionGroupCache> pair) => pair.Value.Result.State == SeriesCollectionState.Incomplete).Select((KeyValuePair<string, MainWindow.CollectionGroupCache> pair) => pair.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // During video playback no render happens; the flag records that one is owed.
                if (owner.HasActiveVideoPlayback)
                {
                    owner._collectionRenderDeferredForPlayback = true;
                }
                else if (ReferenceEquals(library, owner._selectedMediaLibrary) && owner._isLibraryHomeVisible && owner.CurrentLibraryStatusFilterKey() == IncompleteCollectionFilter)
                {
                    // Re-renders only if this library is still selected, the home view is visible
                    // and the incomplete-collection filter is active.
                    owner.RenderFilteredLibraryItems(null, true);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("COLLECTION_FILTER_FAILED", ex.ToString());
            }
        }
    }
    /// <summary>
    /// Captures what was current when an audio auto-alignment estimate began, so the result can be
    /// checked against the live player before use.
    /// </summary>
    private sealed class AudioAlignmentCheck
    {
        public SubtitleAlignmentInput input;
        public long currentRelativeOffset;
        public MainWindow owner;
        public TrackSyncDialog dialog;
        public MpvMedia media;
        public long originalDelay;
        public long referenceDelay;
        public int audioId;
        public int subtitleId;
        internal Task<AudioAlignmentEstimate> EstimateAsync(CancellationToken token)
        {
            return SubtitleAutoAlignment.EstimateAudioAsync(this.input, this.currentRelativeOffset, token);
        }
        internal bool IsStillApplicable()
        {
            // Returns false if anything captured has changed. That includes closing, alignment
            // being disabled, the dialog being hidden or replaced, media or loaded location
            // changing, either sync delay being edited, a subtitle preview or cancellation being
            // active, or a different audio or subtitle track being selected.
            return !this.owner._isClosing && this.owner._audioAutoAlignmentEnabled && this.dialog.IsVisible && ReferenceEquals(this.owner._trackSyncDialog, this.dialog) && ReferenceEquals(this.owner._currentMedia, this.media)
                && MediaLocationsMatch(this.media.Location, this.owner._mediaPlayer.LoadedLocation) && this.owner._audioSyncMilliseconds == this.originalDelay && this.owner._subtitleSyncMilliseconds == this.referenceDelay
                && this.owner._subtitleAlignmentPreview is null && this.owner._subtitleAlignmentCancellation is null && this.owner._mediaPlayer.SelectedTrackSource(false).Item1 == this.audioId && this.owner._mediaPlayer.SelectedTrackSource(true).Item1 == this.subtitleId;
        }
    }
    /// <summary>
    /// Builds one season's episode list from official rows, matched to local files by episode
    /// number and, where known, episode id.
    /// </summary>
    private sealed class SeasonEpisodeListBuilder
    {
        public Dictionary<ValueTuple<int, int>, int> verified;
        public int seriesId;
        public int season;
        public ILookup<int, ValueTuple<LocalSeriesEntry, int?, int?, int>> locals;
        /// <summary>
        /// Resolves a local entry into (entry, season, episode, episode id). Adapted entries with a
        /// verified key use their own numbers and the verified id. Metadata from another series or
        /// not of type episode yields null numbers. Otherwise it uses the metadata numbers, with id
        /// 0 when the id equals the series id.
        /// </summary>
        internal ValueTuple<LocalSeriesEntry, int?, int?, int> ResolveLocal(LocalSeriesEntry item)
        {
            TmdbMediaMetadata metadata = item.Metadata;
            int verifiedId = 0;
            if (item.Adapted && (this.verified?.TryGetValue(new ValueTuple<int, int>(item.SeasonNumber, item.EpisodeNumber), out verifiedId) ?? false))
            {
                return new ValueTuple<LocalSeriesEntry, int?, int?, int>(item, item.SeasonNumber, item.EpisodeNumber, verifiedId);
            }
            if (MainWindow.GetSeriesTmdbId(metadata) != this.seriesId || !(metadata.MediaType == "episode"))
            {
                return new ValueTuple<LocalSeriesEntry, int?, int?, int>(item, null, null, 0);
            }
            return new ValueTuple<LocalSeriesEntry, int?, int?, int>(item, metadata.SeasonNumber, metadata.EpisodeNumber, (metadata.TmdbId == this.seriesId) ? 0 : metadata.TmdbId);
        }
        internal bool IsInSeason(ValueTuple<LocalSeriesEntry, int?, int?, int> item)
        {
            // An entry belongs to the season only when its episode number is also known.
            return item.Item2 == this.season && item.Item3 != null;
        }
        internal bool IsSeasonRow(TmdbSeriesEpisodeMetadata row)
        {
            // Rows from other series or seasons, and negative episode numbers, are left out.
            return row.SeriesTmdbId == this.seriesId && row.SeasonNumber == this.season && row.EpisodeNumber >= 0;
        }
        internal TmdbSeriesEpisodeMetadata BuildEpisode(TmdbSeriesEpisodeMetadata row)
        {
            // A missing episode number yields an empty sequence, so the default tuple gives a null
            // entry. Otherwise the first local whose id is unknown on either side or equal to the
            // row's id is taken. Example: row id 500 matches a local with id 0 or 500, not 700.
            LocalSeriesEntry localSeriesEntry = this.locals[row.EpisodeNumber].FirstOrDefault((ValueTuple<LocalSeriesEntry, int?, int?, int> item) => item.Item4 <= 0 || row.TmdbId <= 0 || item.Item4 == row.TmdbId).Item1;
            // Display metadata is used only for adapted entries whose season and episode are
            // verified; other entries fall back to their raw metadata.
            TmdbMediaMetadata right = ((localSeriesEntry != null && localSeriesEntry.Adapted && (this.verified?.ContainsKey(new ValueTuple<int, int>(this.season, row.EpisodeNumber)) ?? false)) ? localSeriesEntry.DisplayMetadata : localSeriesEntry?.Metadata);
            // Name order: the row's normalized name, then one resolved from local metadata, then
            // the localized numbered label below.
            string text = (EpisodeTitleResolver.NormalizeName(row.Name, row.EpisodeNumber) ?? EpisodeTitleResolver.ResolveName(right, row.EpisodeNumber));
            TmdbSeriesEpisodeMetadata episode = new TmdbSeriesEpisodeMetadata();
            episode.SeriesTmdbId = this.seriesId;
            episode.SeasonNumber = this.season;
            episode.EpisodeNumber = row.EpisodeNumber;
            episode.TmdbId = row.TmdbId;
            episode.IsOfficialListEntry = true;
            episode.LocalFilePath = localSeriesEntry?.Path;
            episode.Name = text ?? LocalizationService.Format("Épisode {0}", EpisodeTitleResolver.NumberLabel(row.EpisodeNumber));
            // Row values win for overview and runtime, while the still image prefers the local
            // file's.
            episode.Overview = (!string.IsNullOrWhiteSpace(row.Overview) ? row.Overview : (right?.Overview ?? ""));
            episode.AirDate = row.AirDate;
            int? runtimeMinutes = row.RuntimeMinutes;
            episode.RuntimeMinutes = (runtimeMinutes.HasValue ? runtimeMinutes : right?.RuntimeMinutes);
            episode.StillLocalPath = ((right?.EpisodeStillLocalPath) ?? row.StillLocalPath);
            return episode;
        }
    }
    /// <summary>
    /// Matches a local entry to the playing file by path, ignoring case.
    /// </summary>
    private sealed class MatchingPathFilter
    {
        public PlaybackMediaContext context;
        internal bool Matches(LocalSeriesEntry item)
        {
            return string.Equals(item.Path, this.context.FilePath, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Holds a series id, its organization sources, loaded facts and the current display mapping
    /// for building an automatic organization plan.
    /// </summary>
    private sealed class SeriesOrganizationState
    {
        public int id;
        public SeriesOrganizationSource[] sources;
        public SeriesCollectionFacts facts;
        public Dictionary<string, SeriesOrganizationEntry> display;
        /// <summary>
        /// Both loaders read the stored facts for the id afresh.
        /// </summary>
        internal SeriesCollectionFacts LoadFacts(CancellationToken token)
        {
            return SeriesCollectionStore.Load(this.id);
        }
        internal SeriesCollectionFacts ReloadFacts(CancellationToken token)
        {
            return SeriesCollectionStore.Load(this.id);
        }
        internal SeriesOrganizationPlan BuildPlan(CancellationToken token)
        {
            return SeriesOrganization.BuildAutomatic(this.sources, this.facts);
        }
        /// <summary>
        /// A path with no display entry counts as not different. Otherwise it differs when its view
        /// season or view episode does not match the displayed one.
        /// </summary>
        internal bool IsDisplayedDifferently(SeriesOrganizationSource item)
        {
            SeriesOrganizationEntry entry;
            if (this.display.TryGetValue(item.Path, out entry))
            {
                if (item.ViewSeason == entry.Season)
                {
                    return !(item.ViewEpisode == entry.Episode);
                }
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Rebuilds organization sources from the metadata currently stored for the given paths,
    /// keeping the previous sources' order.
    /// </summary>
    private sealed class MetadataRefresh
    {
        public string[] paths;
        public SeriesOrganizationSource[] previous;
        internal SeriesOrganizationSource[] Refresh(CancellationToken token)
        {
            MetadataLookup lookup = new MetadataLookup();
            lookup.metadataByFile = new TmdbMetadataStore().LoadForFiles(this.paths);
            return this.previous.Select(lookup.Apply).ToArray();
        }
    }
    private sealed class MetadataLookup
    {
        public IReadOnlyDictionary<string, TmdbMediaMetadata> metadataByFile;
        /// <summary>
        /// Missing metadata leaves season and episode null and the episode id 0, and the series id
        /// is whatever GetSeriesTmdbId returns for null. LocalSpecial is set when the playback
        /// policy resolves season 0 for the path.
        /// </summary>
        internal SeriesOrganizationSource Apply(SeriesOrganizationSource item)
        {
            TmdbMediaMetadata tmdbMediaMetadata;
            this.metadataByFile.TryGetValue(item.Path, out tmdbMediaMetadata);
            SeriesOrganizationSource seriesOrganizationSource = item with
            {
                TmdbSeries = MainWindow.GetSeriesTmdbId(tmdbMediaMetadata),
                TmdbSeason = ((tmdbMediaMetadata != null) ? tmdbMediaMetadata.SeasonNumber : null),
                TmdbEpisode = ((tmdbMediaMetadata != null) ? tmdbMediaMetadata.EpisodeNumber : null),
                TmdbEpisodeId = ((tmdbMediaMetadata != null && tmdbMediaMetadata.MediaType == "episode") ? tmdbMediaMetadata.TmdbId : 0),
                LocalSpecial = SeriesPlaybackPolicy.Season(item.Path, (tmdbMediaMetadata != null) ? tmdbMediaMetadata.SeasonNumber : null) == 0
            };
            return seriesOrganizationSource;
        }
    }
    private sealed partial class OrganizationDetailsScope
    {
        /// <summary>
        /// Carries the details job, the owning window and its key together for the organization
        /// details work.
        /// </summary>
        public OrganizationDetailsJob producer;
        public MainWindow owner;
        public string key;
    }
}
