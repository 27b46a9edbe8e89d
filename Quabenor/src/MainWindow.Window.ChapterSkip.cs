using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

// Window: skipping intro, recap, credits and protected chapters on their own, and the way back
// with Previous just after a skip.
public partial class MainWindow
{
    /// <summary>One stretch the player jumps over: [Start, End) of a chapter or a learned intro.</summary>
    private sealed record ChapterSkipEntry(long Start, long End, ChapterSkipKind Kind, string Name);

    /// <summary>The last automatic skip, so Previous can return to where it jumped from.</summary>
    private sealed class ChapterSkipPreviousAction(long start, InFlightSeek? seek, long skippedAt)
    {
        public long Start { get; } = start;
        public InFlightSeek? Seek { get; } = seek;
        public long SkippedAt { get; } = skippedAt;
        public bool Returned { get; set; }
    }

    // state
    private List<ChapterSkipEntry>? _chapterSkipPlan;
    // state
    private HashSet<long> _chapterSkipsDone = [];
    // state
    private ChapterSkipPreviousAction? _chapterSkipPreviousAction;

    private void ResetAutomaticChapterSkip()
    {
        _chapterSkipPlan = null;
        _chapterSkipsDone.Clear();
        _chapterSkipPreviousAction = null;
    }

    /// <summary>Chapters or settings changed: the plan is built again on the next tick.</summary>
    private void InvalidateChapterSkipPlan()
    {
        _chapterSkipPlan = null;
    }

    /// <summary>
    /// On each timeline tick: inside a stretch of the plan not yet skipped, jumps to its end.
    /// Nothing happens while the user seeks or a seek is under way.
    /// </summary>
    private void RefreshAutomaticChapterSkip(long mediaLength)
    {
        if (_isClosing || _currentMedia is null || mediaLength <= 0 || _isSeeking
            || _pendingSeekTarget is not null || _inFlightSeek is not null)
        {
            return;
        }

        var plan = _chapterSkipPlan ?? BuildChapterSkipPlan(mediaLength);
        // Chapters arrive late; a plan made without them is not kept.
        if (_chapterMarkersReady)
        {
            _chapterSkipPlan = plan;
        }

        var position = _mediaPlayer.Time;
        // The last 500 ms of a stretch are left to play: a jump there would gain nothing.
        var entry = plan.FirstOrDefault(candidate => position >= candidate.Start && position < candidate.End - 500
                                                     && !_chapterSkipsDone.Contains(candidate.Start));
        if (entry is null)
        {
            return;
        }

        _chapterSkipsDone.Add(entry.Start);
        QueueSeek(entry.End, flushCache: true);
        _chapterSkipPreviousAction = new ChapterSkipPreviousAction(entry.Start, _inFlightSeek, Environment.TickCount64);
        UiPerformanceTrace.Event("PLAYER_CHAPTER_SKIPPED", $"kind={entry.Kind} start_ms={entry.Start} end_ms={entry.End}");
        ShowToast(LocalizationService.Format("Passé : {0} • Précédent pour revenir", entry.Name));
    }

    /// <summary>
    /// Previous within ChapterSkipReturnWindowMs of an automatic skip goes back to the skipped
    /// stretch. True when the skip logic took the navigation; handled is its result.
    /// </summary>
    private bool TryNavigatePreviousAfterSkip(Func<string, bool>? authorize, out bool handled)
    {
        handled = false;
        if (_chapterSkipPreviousAction is not { Returned: false } action || _currentMedia is not { } media
            || Environment.TickCount64 - action.SkippedAt > ChapterSkipReturnWindowMs)
        {
            return false;
        }

        if (authorize is not null && !authorize(media.Location))
        {
            return true;
        }

        action.Returned = true;
        // The stretch stays marked as skipped, so playing through it now is not interrupted.
        QueueSeek(action.Start);
        ShowToast(LocalizationService.Get("Retour au passage ignoré"));
        handled = true;
        return true;
    }

    /// <summary>
    /// The stretches to skip for the playing media: chapters whose names the skip rules of its
    /// series (or the global ones) enable, and the intro learned from the audio.
    /// </summary>
    private List<ChapterSkipEntry> BuildChapterSkipPlan(long mediaLength)
    {
        var plan = new List<ChapterSkipEntry>();
        var key = _playbackChapterSkipSeries;
        var global = _chapterSkip.Global ?? new ChapterSkipProfile();
        var media = _chapterSkip.ForMedia(key);
        bool Enabled(ChapterSkipKind kind) => kind switch
        {
            ChapterSkipKind.Intro => media.SkipIntro ?? global.SkipIntro ?? false,
            ChapterSkipKind.Recap => media.SkipRecap ?? global.SkipRecap ?? false,
            ChapterSkipKind.Credits => media.SkipCredits ?? global.SkipCredits ?? false,
            _ => media.SkipProtectedScenes ?? global.SkipProtectedScenes ?? false
        };

        if (_chapterSkip.DetectByChapters != false && _chapterMarkers is { Count: > 0 } markers)
        {
            var rules = _chapterSkip.EffectiveNames(key);
            for (int index = 0; index < markers.Count; index++)
            {
                var marker = markers[index];
                var end = index + 1 < markers.Count ? markers[index + 1].TimeOffset : mediaLength;
                var name = ChapterSkipProfile.NormalizeName(marker.Name);
                // A stretch longer than MaximumChapterSkipMs is a misnamed chapter, not an intro.
                if (name.Length == 0 || end <= marker.TimeOffset || end - marker.TimeOffset > MaximumChapterSkipMs
                    || !rules.TryGetValue(name, out var rule) || !rule.Enabled || !Enabled(rule.Kind))
                {
                    continue;
                }

                plan.Add(new ChapterSkipEntry(marker.TimeOffset, end, rule.Kind, marker.Name ?? name));
            }
        }

        if (Enabled(ChapterSkipKind.Intro) && GetSkipperIntro(mediaLength) is { } intro
            && !plan.Any(entry => entry.Start < intro.End && intro.Start < entry.End))
        {
            plan.Add(new ChapterSkipEntry(intro.Start, intro.End, ChapterSkipKind.Intro, LocalizationService.Get("Générique de début")));
        }

        return plan.OrderBy(entry => entry.Start).ToList();
    }
}
