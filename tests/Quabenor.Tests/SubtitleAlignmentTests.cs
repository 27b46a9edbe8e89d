using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public class SubtitleAlignmentTests
{
    [Fact]
    public void Srt_cues_read_in_start_order_and_write_back()
    {
        var text = "2\r\n00:00:05,500 --> 00:00:07,000\r\nSecond\r\n\r\n1\r\n01:00:01.250 --> 01:00:02,000\r\nLine one\r\nLine two\r\n\r\nnot a cue\r\n";
        var cues = SubtitleAutoAlignment.ParseSrt(text);
        Assert.Equal([5500L, 3601250L], cues.Select(cue => cue.Start));
        Assert.Equal("Line one\nLine two", cues[1].Text);
        Assert.Equal("1\n00:00:05,500 --> 00:00:07,000\nSecond\n\n2\n01:00:01,250 --> 01:00:02,000\nLine one\nLine two\n\n",
            SubtitleAutoAlignment.FormatSrt(cues));
    }

    [Theory]
    [InlineData(220, true)]   // offset 120 + drift 0.0001 × 2 000 000 / 2 = 220 at the middle
    [InlineData(250, true)]   // 30 ms away: within the tolerance
    [InlineData(300, false)]
    public void Estimate_is_already_aligned_only_near_the_offset_at_the_middle(long current, bool aligned)
    {
        var input = new SubtitleAlignmentInput("film.mkv", 0, 0, "", 2_000_000);
        var estimate = SubtitleAutoAlignment.Judge(new SubtitleAutoAlignment.Measurement(120, 0.0001, []), input, current);
        Assert.Equal(aligned, estimate!.AlreadyAligned);
        Assert.Null(SubtitleAutoAlignment.Judge(null, input, current));
    }
}
