/*
 * Keeps per-path resume progress and watched status in the repository's LiveProgress map and in a
 * case-insensitive set of watched paths, and raises Changed with before and after values when they
 * change. RecordProgress clamps a reported position, decides watched status from a force flag, the
 * earlier status or the threshold, and stores a new progress entry. GetProgressState reads that
 * back, preferring live player values when given. The static threshold helpers read value as a
 * percentage when mode is "percentage" and as minutes otherwise. None of these methods turns
 * watched status back off once set.
 */
using System.Collections.Concurrent;
using FusePlayer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static System.Math;
using static System.StringComparer;
using static System.IO.Directory;
using static System.IO.File;

namespace FusePlayer.Services
{
    /// <summary>
    /// Before-and-after snapshot carried by Changed; ExplicitEdit is true when raised from
    /// NotifyChanged, which reports zero and false for the previous values.
    /// </summary>
    internal sealed record WatchStateChange
    {
        public WatchStateChange(string Path, long PreviousPosition, long PreviousDuration, bool PreviouslyWatched, 
                               long Position, long Duration, bool IsWatched, bool ExplicitEdit)
        {
            this.Path = Path; this.PreviousPosition = PreviousPosition; this.PreviousDuration = PreviousDuration;
            this.PreviouslyWatched = PreviouslyWatched; this.Position = Position; this.Duration = Duration;
            this.IsWatched = IsWatched; this.ExplicitEdit = ExplicitEdit;
        }

        public string Path { get; init; }
        public long PreviousPosition { get; init; }
        public long PreviousDuration { get; init; }
        public bool PreviouslyWatched { get; init; }
        public long Position { get; init; }
        public long Duration { get; init; }
        public bool IsWatched { get; init; }
        public bool ExplicitEdit { get; init; }

        public void Deconstruct(out string Path, out long PreviousPosition, out long PreviousDuration, out bool PreviouslyWatched,
                                out long Position, out long Duration, out bool IsWatched, out bool ExplicitEdit)
        {
            Path = this.Path; PreviousPosition = this.PreviousPosition; PreviousDuration = this.PreviousDuration;
            PreviouslyWatched = this.PreviouslyWatched; Position = this.Position; Duration = this.Duration;
            IsWatched = this.IsWatched; ExplicitEdit = this.ExplicitEdit;
        }
    }

    internal sealed class WatchStateService
    {
        private MediaRepository _repository;
        /// <summary>
        /// Case-insensitive, so paths differing only in letter case share one watched entry.
        /// </summary>
        private readonly HashSet<string> _watched;

        public WatchStateService(MediaRepository repository)
        {
            _repository = repository;
            _watched = new(OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exposes the set itself, so callers see and can change the live contents.
        /// </summary>
        public HashSet<string> WatchedMedia => _watched;

        public event EventHandler<WatchStateChange>? Changed;

        public void NotifyChanged(IEnumerable<string> paths)
        {
            // Duplicates are removed ignoring case, so each path raises at most one event.
            foreach (var path in paths.Distinct(OrdinalIgnoreCase))
            {
                _repository.LiveProgress.TryGetValue(path, out var progress);
                // Counts as watched if either the set or the stored progress says so.
                Changed?.Invoke(this, new(path, 0, 0, false, progress?.PositionMilliseconds ?? 0,
                                           progress?.DurationMilliseconds ?? 0,
                                           _watched.Contains(path) || (progress?.IsWatched ?? false), true));
            }
        }

        /// <summary>
        /// Started and next-episode checks share the same elapsed-time test.
        /// </summary>
        public static bool ReachedStarted(long positionMilliseconds, long durationMilliseconds, string mode, double value)
            => ReachedElapsedThreshold(positionMilliseconds, durationMilliseconds, mode, value);

        public static bool ReachedNextEpisode(long positionMilliseconds, long durationMilliseconds, string mode, double value)
            => ReachedElapsedThreshold(positionMilliseconds, durationMilliseconds, mode, value);

        private static bool ReachedElapsedThreshold(long positionMilliseconds, long durationMilliseconds, string mode, double value)
        {
            // Zero or negative input never meets a threshold, which also avoids dividing by zero.
            if (positionMilliseconds <= 0 || durationMilliseconds <= 0)
                return false;
            long cappedPosition = Clamp(positionMilliseconds, 0, durationMilliseconds);
            // Percentage mode compares the elapsed share: 30 of 60 minutes with value 50 gives 50
            // >= 50, true; other modes read value as minutes, so 5 needs 300000 ms.
            return string.Equals(mode, "percentage", StringComparison.OrdinalIgnoreCase)
                ? cappedPosition / (double)durationMilliseconds * 100.0 >= value
                : cappedPosition >= value * 60000.0;
        }

        public static bool ReachedWatched(long positionMilliseconds, long durationMilliseconds, string mode, double value)
        {
            if (positionMilliseconds <= 0 || durationMilliseconds <= 0)
                return false;
            long cappedPosition = Clamp(positionMilliseconds, 0, durationMilliseconds);
            // Measures what remains: with percentage 10 on a 60-minute item at most 10% may be
            // left, i.e. position >= 54 min; in minutes mode, value 2 allows at most 120000 ms
            // left.
            return string.Equals(mode, "percentage", StringComparison.OrdinalIgnoreCase)
                ? 100.0 - cappedPosition / (double)durationMilliseconds * 100.0 <= value
                : durationMilliseconds - cappedPosition <= value * 60000.0;
        }

        public void ApplyWatchedThreshold(string mode, double value)
        {
            // Re-checks every stored entry against a new threshold; entries already watched are
            // skipped, so this only marks more items.
            foreach (var p in _repository.LiveProgress)
            {
                if (p.Value.IsWatched ||
                    !ReachedWatched(p.Value.PositionMilliseconds, p.Value.DurationMilliseconds, mode, value))
                    continue;
                // Changes the stored entry in place instead of replacing it.
                p.Value.IsWatched = true;
                p.Value.UpdatedUtc = DateTime.UtcNow;
                _watched.Add(p.Key);
                NotifyChanged(new[] { p.Key });
            }
        }

        public (bool HasProgress, bool IsWatched, double Percent, long RemainingMilliseconds, long DurationMilliseconds)
            GetProgressState(string path, long? currentPosition, long? currentDuration, long? metadataDuration)
        {
            _repository.LiveProgress.TryGetValue(path, out var progress);
            long position = progress?.PositionMilliseconds ?? 0;
            long duration = progress?.DurationMilliseconds ?? 0;

            // Live values win only when a position is given and the current duration is positive;
            // a null duration compares as not greater than zero.
            if (currentPosition.HasValue && currentDuration > 0)
            {
                position = Max(0, currentPosition.Value);
                duration = Max(0, currentDuration.Value);
            }
            // Falls back to the metadata duration when neither source has one.
            if (duration <= 0 && metadataDuration > 0)
                duration = metadataDuration.Value;

            bool hasProgress = position > 0 && duration > 0;
            // Clamped so a position past the end shows 100 percent, and the remaining time below
            // floors at zero.
            double percent = duration > 0 ? Clamp(position / (double)duration * 100.0, 0, 100) : 0;
            bool persistedWatched = _watched.Contains(path) || (progress?.IsWatched ?? false);
            return (hasProgress, persistedWatched, percent, duration > 0 ? Max(0, duration - position) : 0, duration);
        }

        public bool RecordProgress(string location, long positionMilliseconds, long durationMilliseconds,
                                   string watchedMode, double watchedValue, bool forceWatched = false)
        {
            // Without a positive duration, neither clamping nor the thresholds can work.
            if (string.IsNullOrWhiteSpace(location) || durationMilliseconds <= 0)
                return false;
            // The trimmed path is the key for both LiveProgress and _watched.
            string path = location.Trim();
            long position = Clamp(positionMilliseconds, 0, durationMilliseconds);

            _repository.LiveProgress.TryGetValue(path, out var existing);
            bool previouslyWatched = _watched.Contains(path) || (existing?.IsWatched ?? false);

            // Once watched, an item stays watched even if the new position is back near the start.
            bool watched = forceWatched || previouslyWatched
                        || ReachedWatched(position, durationMilliseconds, watchedMode, watchedValue);

            // Replaces the entry with a new object stamped with the current UTC time.
            _repository.LiveProgress[path] = new MediaWatchProgressData {
                PositionMilliseconds = position,
                DurationMilliseconds = durationMilliseconds,
                IsWatched = watched,
                UpdatedUtc = DateTime.UtcNow
            };

            if (watched) _watched.Add(path);
            else _watched.Remove(path);

            // The first record for a path always raises the event, because the null from
            // existing?. differs from any value.
            if (existing?.PositionMilliseconds != position ||
                existing?.DurationMilliseconds != durationMilliseconds ||
                previouslyWatched != watched)
            {
                Changed?.Invoke(this, new(path, existing?.PositionMilliseconds ?? 0,
                                           existing?.DurationMilliseconds ?? 0,
                                           previouslyWatched, position, durationMilliseconds,
                                           watched, false));
            }
            // True only on the transition into watched, such as the call that first crosses the
            // threshold; later calls for that path return false.
            return watched && !previouslyWatched;
        }
    }
}
