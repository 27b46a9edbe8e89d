/*
 * Builds the home screen's "continue" and "watched" shelves from one flat list of library entries.
 * Both methods group entries by library and progress path so that each group yields at most one
 * card, then filter each group with the progress helpers. The most recent entry in a group
 * supplies the card's activity time, and the series or movie resolver picks its path and metadata.
 * Each shelf is sorted newest first, with ties in natural title order, and capped at 200 cards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        private IReadOnlyList<LibraryHomeMediaEntry> BuildHomeContinueEntries(IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime ActivityUtc, string ProgressPath, bool IsSeries)> allEntries)
        {
            var results = new List<LibraryHomeMediaEntry>();
            foreach (var group in allEntries.GroupBy(entry => (entry.Library, entry.ProgressPath)))
            {
                var groupedEntries = group.ToArray();
                // GroupBy never yields an empty group, so index 0 exists; its IsSeries flag
                // decides the branch for the whole group.
                var representative = groupedEntries[0];
                if (representative.IsSeries)
                {
                    // Entries failing IsMainSeriesPlaybackMember are dropped for every later step,
                    // including card-source resolution, so a series with no such member gets no
                    // card.
                    groupedEntries = groupedEntries
                        .Where(entry => IsMainSeriesPlaybackMember(entry.Path, entry.Metadata, entry.Library))
                        .ToArray();
                    if (groupedEntries.Length == 0)
                    {
                        continue;
                    }

                    var hasMeaningfulHistory = groupedEntries.Any(entry => entry.ActivityUtc > DateTime.MinValue && (GetProgressWatched(entry.Path) || GetProgressStarted(entry.Path)));
                    var allWatched = groupedEntries.Length > 0 && groupedEntries.All(entry => GetProgressWatched(entry.Path));
                    // A series needs at least one member with a recorded activity time that is
                    // started or watched, and at least one unwatched member. With three episodes
                    // where two are watched and one is unstarted, it stays; once all three are
                    // watched it is skipped here and can show on the watched shelf instead.
                    if (!hasMeaningfulHistory || allWatched)
                    {
                        continue;
                    }
                }
                else if (!groupedEntries.Any(entry => GetProgressStarted(entry.Path) && !GetProgressWatched(entry.Path)))
                {
                    continue;
                }

                // For films only in-progress entries compete for newest, while for series every
                // main member does, so a just-finished episode can set the card's time and path.
                var playbackCandidates = representative.IsSeries
                    ? groupedEntries
                    : groupedEntries.Where(entry => GetProgressStarted(entry.Path) && !GetProgressWatched(entry.Path));
                var newest = playbackCandidates
                    .OrderByDescending(entry => entry.ActivityUtc)
                    .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                    .First();
                // The card source is resolved from the whole group, not from the newest entry
                // alone.
                var sourcePath = newest.IsSeries
                    ? ResolveHomeSeriesCardSource(groupedEntries.Select(entry => (entry.Path, entry.Metadata)))
                    : ResolveHomeMovieCardSource(groupedEntries.Select(entry => (entry.Path, entry.Metadata)));

                results.Add(new LibraryHomeMediaEntry(
                    newest.Library,
                    sourcePath.Item1,
                    sourcePath.Item2,
                    newest.ActivityUtc,
                    newest.Path,
                    LibrarySelectionKind.Media));
            }

            // The title tiebreak uses NaturalTextComparer, so numbered titles sort by their
            // numeric value rather than character by character.
            return results
                .OrderByDescending(entry => entry.ActivityUtc)
                .ThenBy(entry => GetHomeMediaTitle(entry.Library, entry.Path, entry.Metadata), NaturalTextComparer.Instance)
                .Take(200)
                .ToArray();
        }

        private IReadOnlyList<LibraryHomeMediaEntry> BuildHomeWatchedEntries(IEnumerable<(MediaLibraryData Library, string Path, TmdbMediaMetadata Metadata, DateTime ActivityUtc, string ProgressPath, bool IsSeries)> allEntries)
        {
            var results = new List<LibraryHomeMediaEntry>();
            foreach (var group in allEntries.GroupBy(entry => (entry.Library, entry.ProgressPath)))
            {
                var groupedEntries = group.ToArray();
                var representative = groupedEntries[0];
                // A series lands here only when every main entry (or every entry, if none is main)
                // is watched, a film when any entry is.
                // A group matching neither this nor the continue rules appears on neither shelf.
                var mainSeriesEntries = representative.IsSeries
                    ? groupedEntries.Where(entry => IsMainSeriesPlaybackMember(entry.Path, entry.Metadata, entry.Library)).ToArray()
                    : groupedEntries;
                var include = representative.IsSeries
                    ? groupedEntries.Length > 0 && (mainSeriesEntries.Length > 0 ? mainSeriesEntries : groupedEntries).All(entry => GetProgressWatched(entry.Path))
                    : groupedEntries.Any(entry => GetProgressWatched(entry.Path));
                if (!include)
                {
                    continue;
                }

                // Unlike the continue shelf, the newest entry is picked from every entry in the
                // group, including ones that are not main series members.
                var newest = groupedEntries
                    .OrderByDescending(entry => entry.ActivityUtc)
                    .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                    .First();
                var sourcePath = newest.IsSeries
                    ? ResolveHomeSeriesCardSource(groupedEntries.Select(entry => (entry.Path, entry.Metadata)))
                    : ResolveHomeMovieCardSource(groupedEntries.Select(entry => (entry.Path, entry.Metadata)));

                results.Add(new LibraryHomeMediaEntry(
                    newest.Library,
                    sourcePath.Item1,
                    sourcePath.Item2,
                    newest.ActivityUtc,
                    newest.IsSeries ? newest.Path : null,
                    LibrarySelectionKind.Media));
            }

            return results
                .OrderByDescending(entry => entry.ActivityUtc)
                .ThenBy(entry => GetHomeMediaTitle(entry.Library, entry.Path, entry.Metadata), NaturalTextComparer.Instance)
                .Take(200)
                .ToArray();
        }
    }
}
