/*
 * Builds the official season and episode lists for the library's series detail view, and applies a
 * stored per-series organization on top of local episode files. SetOfficialSeasonCards fills
 * _libraryDetailSeasons from TMDB metadata, trimmed and recounted by locally compiled
 * SeriesCollectionStore facts. GetOfficialSeasonCardsWithLocalState later reads that field and
 * pairs each season with local file and watched counts, so it sees whatever the last
 * SetOfficialSeasonCards call stored. The organization helpers resolve a SeriesOrganizationStore
 * key from library, display group and path, then use the stored options to renumber entries,
 * titles and playback seasons.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.StaticFiles;

namespace FusePlayer;

public partial class MainWindow : Window
{
    private void SetOfficialSeasonCards(
        int seriesId,
        IReadOnlyList<TmdbSeriesSeasonMetadata> seasons,
        SeriesCollectionFacts? facts = null)
    {
        // Only seasons of the requested series with a non-negative number and not marked as local
        // custom count; DistinctBy keeps the first season seen for each number, so the dictionary
        // cannot throw on a duplicate key.
        var byNumber = seasons.Where(season => season.SeriesTmdbId == seriesId
                && season.SeasonNumber >= 0
                && !season.IsLocalCustomSeason)
            .DistinctBy(season => season.SeasonNumber).ToDictionary(season => season.SeasonNumber);

        // Compiled local facts are authoritative for both the seasons and
        // each regular season's episode count.
        if (facts is { DefinitionsComplete: true, DefinitionSource: "TMDBSeriesDetail" } &&
            facts.SeriesId == seriesId)
        {
            // Regular seasons come from the canonical definitions and season 0 comes from the
            // reported list; a series without reported seasons contributes no specials here.
            var officialDefinitions = SeriesOfficialCounts.CanonicalDefinitions(facts)
                .Concat((facts.ReportedSeasons ?? []).Where(item => item.Number == 0))
                .ToList();
            var specialFacts = facts.SpecialSeason;
            // A complete specials response for this same series wins over the reported season 0
            // count, but only when it holds at least one unique episode; otherwise the reported
            // entry stays.
            if (specialFacts is { CompleteResponse: true } &&
                specialFacts.RemoteSeasonId > 0 &&
                specialFacts.SourceSeriesId == seriesId)
            {
                var specialCount = SeriesOfficialCounts.UniqueEpisodes(specialFacts).Count();
                if (specialCount > 0)
                {
                    officialDefinitions.RemoveAll(item => item.Number == 0);
                    officialDefinitions.Add(new(0, specialCount, string.Empty));
                }
            }

            // Seasons that TMDB metadata returned but the compiled facts do not define are
            // dropped, so the facts decide which season cards exist.
            var official = officialDefinitions.Select(item => item.Number).ToHashSet();
            foreach (var number in byNumber.Keys.Where(number => !official.Contains(number)).ToArray())
                byNumber.Remove(number);
            // If several definitions share a number, only the first one is applied.
            foreach (var definition in officialDefinitions.DistinctBy(item => item.Number))
            {
                var number = definition.Number;
                if (number >= 0)
                {
                    // EpisodeCount is set on the CreateSnapshot result rather than on the incoming
                    // season object; a number with no metadata gets a generated placeholder season
                    // whose name comes from GetSeasonPresentationTitle.
                    var existing = byNumber.GetValueOrDefault(number)?.CreateSnapshot();
                    existing ??= new()
                    {
                        SeriesTmdbId = seriesId,
                        SeasonNumber = number,
                        Name = GetSeasonPresentationTitle(null, number),
                        HasGeneratedName = true,
                        AirDate = definition.AirDate ?? string.Empty
                    };
                    existing.EpisodeCount = definition.EpisodeCount;
                    byNumber[number] = existing;
                }
            }
        }

        // Cards are ordered by season number, so specials (0) come first; both the detail and
        // total season fields receive the same array.
        _libraryDetailSeasons = byNumber.Values.OrderBy(season => season.SeasonNumber).ToArray();
        _libraryDetailTotalSeasons = _libraryDetailSeasons;
        // Totals count as loaded only when at least one season survived; an empty input leaves the
        // flag false.
        _librarySeriesSeasonTotalsLoaded = _libraryDetailSeasons.Count > 0;
    }

    /// <summary>
    /// Returns the official episode list for one season from stored facts, or an empty list
    /// whenever the facts are missing, incomplete, for another series or lack a remote season id.
    /// </summary>
    private static IReadOnlyList<TmdbSeriesEpisodeMetadata> ReadOfficialEpisodeStructure(int seriesId, int season)
    {
        var facts = SeriesCollectionStore.Load(seriesId);
        if (facts == null) return [];
        // When definitions are complete, a regular season that the reported list (or the
        // definitions, if nothing was reported) does not contain yields nothing; season 0 skips
        // this check and relies on SpecialSeason alone.
        if (season != 0 && facts.DefinitionsComplete &&
            !(facts.ReportedSeasons ?? facts.Definitions).Any(item => item.Number == season)) return [];
        var seasonFacts = season == 0 ? facts.SpecialSeason : facts.Seasons.GetValueOrDefault(season);
        if (seasonFacts is not { CompleteResponse: true } ||
            seasonFacts.RemoteSeasonId <= 0 ||
            seasonFacts.SourceSeriesId != seriesId) return [];
        return SeriesOfficialCounts.UniqueEpisodes(seasonFacts).Select(episode => new TmdbSeriesEpisodeMetadata
        {
            SeriesTmdbId = seriesId,
            SeasonNumber = season,
            EpisodeNumber = episode.Number,
            TmdbId = episode.TmdbId,
            AirDate = episode.AirDate ?? string.Empty
        }).ToArray();
    }
    /// <summary>
    /// The key includes the library language, so a series shown in another language caches
    /// separately; with no selected library it ends in a bare colon, for example "1399:2:".
    /// </summary>
    private string OfficialEpisodeCacheKey(int seriesId, int season) => $"{seriesId}:{season}:{_selectedMediaLibrary?.Language}";

    private IEnumerable<OfficialSeasonCard> GetOfficialSeasonCardsWithLocalState()
    {
        // Local entries are loaded once per series rather than once per season card.
        foreach (var group in _libraryDetailSeasons.GroupBy(season => season.SeriesTmdbId))
        {
            var counts = GetLocalSeriesEntries(group.Key).GroupBy(episode => episode.SeasonNumber)
                .ToDictionary(season => season.Key, season => (
                    Count: season.Count(),
                    Watched: season.Count(episode => IsLibraryMediaWatched(episode.Path))));
            foreach (var season in group)
            {
                // A season with no local files gets the default tuple, so Count and Watched are
                // both 0.
                var local = counts.GetValueOrDefault(season.SeasonNumber);
                yield return new OfficialSeasonCard(season, local.Count, local.Watched);
            }
        }
    }
    /// <summary>
    /// Returns the not-owned label first; for owned seasons with an unknown or zero episode count
    /// it returns null so no badge is shown.
    /// </summary>
    private static string? FormatOfficialSeasonBadge(OfficialSeasonCard card)
    {
        if (!card.IsOwned)
        {
            return LocalizationService.GetKey("Library.SeasonNotOwned");
        }

        if (card.Season.EpisodeCount <= 0)
        {
            return null;
        }

        // Watching at least as many episodes as the official count shows the "Vu" text; otherwise
        // progress reads like "3 / 10" for 3 watched of 10.
        return card.WatchedEpisodes >= card.Season.EpisodeCount
            ? LocalizationService.Get("Vu")
            : $"{card.WatchedEpisodes} / {card.Season.EpisodeCount}";
    }
    private IReadOnlyList<TmdbSeriesEpisodeMetadata> BuildOfficialEpisodeCards(int seriesId, int season, IReadOnlyList<TmdbSeriesEpisodeMetadata> official)
    {
        // An empty official list returns at once without looking up organization data.
        if (official.Count == 0) return Array.Empty<TmdbSeriesEpisodeMetadata>();
        var key = _libraryDetailMediaPath == null ? null : SeriesOrganizationKey(_libraryDetailMediaPath, _libraryDetailMetadata, _selectedMediaLibrary);
        var reference = key == null ? null : SeriesOrganizationStore.Get(key)?.Reference;
        var verified = reference?.SeriesId == seriesId ? reference.Episodes.ToDictionary(item => (item.Season, item.Episode), item => item.TmdbId) : null;
        var locals = GetLocalSeriesEntries(seriesId)
            .Select(item => (Entry: item, Season: (int?)null, Episode: (int?)null, TmdbId: 0))
            .Where(item => item.Episode.HasValue && item.Entry.Metadata.MediaType == "episode").ToLookup(item => item.Episode!.Value);
        // The result is the official rows only, one per episode number (the first wins) and sorted
        // by that number.
        return official.DistinctBy(row => row.EpisodeNumber)
            .OrderBy(row => row.EpisodeNumber).Select(row => row).ToArray();
    }
    private IReadOnlyList<TmdbSeriesEpisodeMetadata> BuildCachedOfficialEpisodeCards(int seriesId, int season)
    {
        // The live episode cache is tried before the saved checkpoints, both under the
        // language-aware key; when neither holds the season the result is empty.
        var key = OfficialEpisodeCacheKey(seriesId, season);
        return BuildOfficialEpisodeCards(seriesId, season,
            _librarySeriesEpisodeCache.GetValueOrDefault(key) ??
            _officialEpisodeCheckpoints.GetValueOrDefault(key) ??
            Array.Empty<TmdbSeriesEpisodeMetadata>());
    }

    /// <summary>
    /// No library means no key; a path outside any display group falls back to a "file:"-prefixed
    /// path as its group.
    /// </summary>
    private static string? SeriesOrganizationKey(string path, TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        if (library == null) return null;
        var group = GetLibrarySeriesDisplayGroupKey(path, metadata, true, library);
        return SeriesOrganizationStore.ResolveKey(
            library.NavigationId, LibraryIndexStore.GetLibraryKey(library),
            group ?? "file:" + path, path, GetSeriesTmdbId(metadata));
    }

    private static bool HasSeriesOrganization(string path, TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        var key = SeriesOrganizationKey(path, metadata, library);
        return key != null && SeriesOrganizationStore.Get(key) != null;
    }

    /// <summary>
    /// Returns the season that the stored organization assigns to the folder holding this file, or
    /// null when there is no organization or no entry for that folder.
    /// </summary>
    private static int? AdaptedPlaybackSeason(string path, TmdbMediaMetadata? metadata, MediaLibraryData? library)
    {
        var key = SeriesOrganizationKey(path, metadata, library);
        if (key == null || SeriesOrganizationStore.Get(key) is not { } owner) return null;
        // The fifth argument is true when SeriesPlaybackPolicy.Season resolves the file to season
        // 0.
        var source = new SeriesOrganizationSource(path, GetSeriesTmdbId(metadata), metadata?.SeasonNumber,
            metadata?.EpisodeNumber, SeriesPlaybackPolicy.Season(path, metadata?.SeasonNumber) == 0);
        return owner.Folders.GetValueOrDefault(SeriesOrganization.FolderKey(source))?.Season;
    }

    /// <summary>
    /// The context is returned unchanged unless the file's series has an organization and its local
    /// entry, matched by path ignoring case, is marked Adapted.
    /// </summary>
    private PlaybackMediaContext ApplyOrganizationPlaybackTitle(PlaybackMediaContext context)
    {
        var library = FindOwningMediaLibrary(context.FilePath, null);
        TryGetKnownPlaybackMetadata(context.FilePath, out var metadata);
        if (!HasSeriesOrganization(context.FilePath, metadata, library)) return context;
        var local = GetLocalSeriesEntries(context.SeriesId ?? 0, context.FilePath, library)
            .FirstOrDefault(item => string.Equals(item.Path, context.FilePath, StringComparison.OrdinalIgnoreCase));
        // Without presentation metadata the existing episode title is kept; with it the resolved
        // name is used, falling back to an empty string, and TitleSource records that the local
        // organization supplied the title.
        return local is { Adapted: true } ? context with
        {
            EpisodeTitle = local.PresentationMetadata == null
                ? context.EpisodeTitle
                : EpisodeTitleResolver.ResolveName(local.DisplayMetadata, local.EpisodeNumber) ?? string.Empty,
            DisplayTitle = EpisodeTitleResolver.Format(local.EpisodeNumber,
                local.PresentationMetadata == null ? context.EpisodeTitle : EpisodeTitleResolver.ResolveName(local.DisplayMetadata, local.EpisodeNumber),
                EpisodeDisplayFormat),
            TitleSource = context.TitleSource + "+local_organization"
        } : context;
    }

    private bool CurrentSeriesOrganizationActive =>
        _libraryDetailMediaPath is { } path && HasSeriesOrganization(path, _libraryDetailMetadata, _selectedMediaLibrary);

    /// <summary>
    /// The TMDB id is passed only for entries whose media type is "episode", otherwise 0; the last
    /// two values are the entry's current season and episode numbers.
    /// </summary>
    private static SeriesOrganizationSource OrganizationSource(LocalSeriesEntry item) => new(
        item.Path, GetSeriesTmdbId(item.Metadata), item.Metadata.SeasonNumber, item.Metadata.EpisodeNumber,
        SeriesPlaybackPolicy.Season(item.Path, item.Metadata.SeasonNumber) == 0,
        item.Metadata.MediaType == "episode" ? item.Metadata.TmdbId : 0,
        item.SeasonNumber, item.EpisodeNumber);

    private static TmdbMediaMetadata? OrganizationDisplayMetadata(
        string key, SeriesOrganizationOptions owner, string path,
        TmdbMediaMetadata original, int season, int episode)
    {
        // Stored per-episode details take priority; without them, an entry whose numbering did not
        // change, or an organization without a reference, gets no replacement metadata.
        var detail = SeriesOrganizationDetailsStore.Apply(key, owner, path, original, season, episode);
        if (detail != null) return detail;
        if (owner.Reference == null || (original.SeasonNumber == season && original.EpisodeNumber == episode)) return null;
        // For a renumbered episode the copied metadata loses its title and overview unless the
        // user edited them, and its still image is reset to unresolved.
        var synthetic = original.CreateSynchronizationSnapshot();
        if (!original.UserEditedFields.HasFlag(TmdbMediaEditedFields.DisplayTitle))
        {
            synthetic.SecondaryText = string.Empty;
            synthetic.DisplayTitle = string.Empty;
        }
        if (!original.UserEditedFields.HasFlag(TmdbMediaEditedFields.Overview))
            synthetic.Overview = string.Empty;
        synthetic.EpisodeStillLocalPath = null;
        synthetic.EpisodeStillResolved = false;
        return synthetic;
    }

    private async Task<SeriesOrganizationPlan> AnalyzeSeriesOrganizationAsync(
        SeriesOrganizationSource[] sources, MediaLibraryData library,
        SeriesOrganizationOptions? options = null, bool refresh = false)
    {
        var reference = await EnsureSeriesReferenceAsync(sources, library, refresh);
        // Without a reference the plan uses the given options as they are; with one, the reference
        // is set on the given options or, if none were passed, on the default options of a plan
        // built from the sources alone.
        return SeriesOrganization.Build(sources, reference == null ? options : (options ?? SeriesOrganization.Build(sources).Options) with { Reference = reference });
    }

    private void ShowOrganizationResult(string question, string details)
    {
        // The result dialog offers only a close button and passes 5 to EnableAutoDismiss.
        var report = new ConfirmCloseDialog("Résultat de la revérification", question, details, "Fermer", false, false, true, true);
        report.UseCloseOnly();
        report.EnableAutoDismiss(5, "Fermer");
        this.ShowModalDialog<bool?>(() => SecondaryWindowService.ShowDialog(report, this));
    }

    private static LocalSeriesEntry[] ApplySeriesOrganizationProjection(LocalSeriesEntry[] entries, MediaLibraryData? library, string group)
    {
        if (library == null || entries.Length == 0) return entries;
        // The organization key is resolved from the first entry only, so all entries are treated
        // as one series.
        var key = SeriesOrganizationKey(entries[0].Path, entries[0].Metadata, library);
        if (key == null || SeriesOrganizationStore.Get(key) is not { } options) return entries;
        var plan = SeriesOrganization.Build(entries.Select(OrganizationSource), options);
        // A plan that reports an error leaves the entries as they were, unsorted.
        if (plan.Error != null) return entries;
        var assigned = plan.Entries.ToDictionary(item => item.Path, StringComparer.OrdinalIgnoreCase);
        // Matched entries take the plan's season, episode and season name and lose the
        // custom-season flag; unmatched entries keep their numbers, and all are sorted by season,
        // episode, then natural path order.
        return entries.Select(item => assigned.TryGetValue(item.Path, out var effective)
            ? item with
            {
                SeasonNumber = effective.Season,
                EpisodeNumber = effective.Episode,
                SeasonName = effective.SeasonName,
                CustomSeason = false,
                Adapted = true,
                PresentationMetadata = OrganizationDisplayMetadata(key, options, item.Path, item.Metadata,
                    effective.Season, effective.Episode)
            }
            : item).OrderBy(item => item.SeasonNumber).ThenBy(item => item.EpisodeNumber)
            .ThenBy(item => item.Path, NaturalPathComparer.Instance).ToArray();
    }
}
