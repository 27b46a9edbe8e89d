/*
 * Builds the home screen's card lists from one shared source of library items, each tagged with
 * its library, path, metadata, timestamp, group key and a series flag. Next-episode cards choose,
 * for each started series group, the episode to resume from. Playlist cards map a custom
 * playlist's items onto available groups, one card per group. A card counts as watched only when
 * every member of its group is watched. Paths and group keys are compared case-insensitively
 * throughout, and progress is looked up by path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private IReadOnlyList<LibraryHomeMediaEntry> BuildHomeNextEpisodeEntries(
            IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata? Metadata, DateTime Timestamp, string GroupKey, bool ShowAvailability)> source)
        {
            var entries = new List<LibraryHomeMediaEntry>();

            // Only series items take part, and episodes are grouped per library and group key so
            // that equal keys in different libraries stay apart.
            foreach (var group in source.Where(item => item.ShowAvailability).GroupBy(item => (item.Library, item.GroupKey)))
            {
                var items = group.Where(item => IsMainSeriesPlaybackMember(item.Path, item.Metadata, item.Library)).ToArray();
                // A series with no started or watched main-series episode gets no card, so
                // untouched shows stay off this row.
                if (items.Length == 0 || !items.Any(item => GetProgressStarted(item.Path) || GetProgressWatched(item.Path)))
                {
                    continue;
                }

                // Fallback order is season, then episode, then path; a missing season or episode
                // number becomes int.MaxValue and sorts last.
                var ordered = items
                    .OrderBy(item => SeriesPlaybackPolicy.Season(item.Path, item.Metadata?.SeasonNumber) ?? int.MaxValue)
                    .ThenBy(item => item.Metadata?.EpisodeNumber ?? int.MaxValue)
                    .ThenBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // With series organization present, the local series listing's order replaces the
                // fallback order, and items missing from that listing sort to the end.
                if (HasSeriesOrganization(items[0].Path, items[0].Metadata, items[0].Library))
                {
                    var positions = GetLocalSeriesEntries(GetSeriesTmdbId(items[0].Metadata), items[0].Path, items[0].Library)
                        .Select((item, index) => (item.Path, index))
                        .ToDictionary(item => item.Path, item => item.index, StringComparer.OrdinalIgnoreCase);
                    ordered = items.OrderBy(item => positions.GetValueOrDefault(item.Path, int.MaxValue)).ToArray();
                }
                // Whether the resume point is found is decided by the watched flags in this order;
                // a negative index means nothing is left to offer.
                var index = SeriesPlaybackPolicy.SelectStartIndex(ordered, item => GetProgressWatched(item.Path), false);
                if (index < 0)
                {
                    continue;
                }

                var selected = ordered[index];
                if (string.IsNullOrWhiteSpace(selected.Path))
                {
                    continue;
                }
                // The card carries the newest timestamp in the group rather than the selected
                // episode's, so recent activity anywhere in the series ranks it.
                entries.Add(new LibraryHomeMediaEntry(selected.Library, selected.Path, selected.Metadata, items.Max(item => item.Timestamp)));
            }
            return entries;
        }

        private IReadOnlyList<LibraryHomeMediaEntry> BuildHomePlaylistEntries(
            HomeSectionSettings settings,
            IReadOnlyList<(MediaLibraryData Library, string Path, TmdbMediaMetadata? Metadata, DateTime Timestamp, string GroupKey, bool ShowAvailability)> source)
        {
            var playlist = _customPlaylists.FirstOrDefault(item => item.Id == settings.PlaylistId);
            if (playlist is null)
            {
                return Array.Empty<LibraryHomeMediaEntry>();
            }

            // Lookup by path; when a path occurs more than once, the first occurrence is kept.
            var available = source.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
            var entries = new List<LibraryHomeMediaEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in GetCustomPlaylistMediaItems(playlist))
            {
                // Playlist items whose representative path is missing or not in the source are
                // dropped silently.
                var path = GetCustomPlaylistRepresentativePath(item.Path);
                if (path is null || !available.TryGetValue(path, out var match))
                {
                    continue;
                }
                // The library and group key together dedupe cards, so several playlist items from
                // one series yield one card, carrying the first item's added time.
                var key = $"{GetLibraryHomeKey(match.Library)}|{match.GroupKey}";
                if (!seen.Add(key))
                {
                    continue;
                }
                var members = source
                    .Where(entry => ReferenceEquals(entry.Library, match.Library) && string.Equals(entry.GroupKey, match.GroupKey, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Series groups and movie groups each pick the card's path and metadata from all
                // members of the group.
                var target = match.ShowAvailability
                    ? ResolveHomeSeriesCardSource(members.Select(entry => (entry.Path, entry.Metadata)))
                    : ResolveHomeMovieCardSource(members.Select(entry => (entry.Path, entry.Metadata)));
                entries.Add(new LibraryHomeMediaEntry(match.Library, target.Item1, target.Item2, item.AddedUtc));
            }
            return entries;
        }

        private bool IsHomeCardWatched(
            LibraryHomeMediaEntry card,
            IReadOnlyList<(MediaLibraryData Library, string Path, TmdbMediaMetadata? Metadata, DateTime Timestamp, string GroupKey, bool ShowAvailability)> source)
        {
            var groupKey = GetHomeMediaGroupKey(card.Library, card.Path, card.Metadata);
            var members = source
                .Where(item => ReferenceEquals(item.Library, card.Library)
                    && string.Equals(item.GroupKey, groupKey, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // An empty group is never reported as watched.
            return members.Length > 0 && members.All(item => GetProgressWatched(item.Path));
        }
    }
}
