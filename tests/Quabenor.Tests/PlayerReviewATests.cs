using FusePlayer.Playback;
using Xunit;

namespace Quabenor.Tests;

/// <summary>The player's chapters as the engine hands them to the window.</summary>
public sealed class PlayerReviewATests
{
    /// <summary>
    /// Assets/chapters-before-start.mkv (H.264 + AAC, chapters at 0 and 300 ms, made by ffmpeg):
    /// mpv places its chapters 23 ms before the file's start, as it does for such files.
    /// </summary>
    [Fact]
    public void A_chapter_placed_before_the_start_of_the_file_starts_at_zero()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Quabenor.slnx"))) root = Path.GetDirectoryName(root)!;
        using var player = new MpvPlayer([new("vo", "null"), new("ao", "null")]);

        player.Play(new MpvMedia(Path.Combine(root, "tests", "Quabenor.Tests", "Assets", "chapters-before-start.mkv")), startPaused: true);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (player.State != PlaybackState.Paused) { Assert.True(DateTime.UtcNow < deadline, "timed out"); Thread.Sleep(20); }

        var chapters = player.FullChapterDescriptions();
        Assert.Equal(2, chapters.Length);
        Assert.Equal(0, chapters[0].TimeOffset);
        Assert.InRange(chapters[1].TimeOffset, 270, 300);
        Assert.Equal(chapters[1].TimeOffset, chapters[0].Duration);
    }
}
