using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public class NaturalTextComparerTests
{
    [Fact]
    public void Titles_sort_by_number_value_and_ignore_case_and_accents()
    {
        var titles = new[] { "Épisode 10", "episode 2", "Episode 1" };

        Array.Sort(titles, NaturalTextComparer.Instance);

        Assert.Equal(new[] { "Episode 1", "episode 2", "Épisode 10" }, titles);
        Assert.NotEqual(0, NaturalTextComparer.CompareText("Arrivée", "Arrivee"));
    }
}
