using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public class NaturalPathComparerTests
{
    [Fact]
    public void Paths_sort_folder_by_folder_in_natural_order()
    {
        var paths = new[] { "Série/Saison 10/E1.mkv", "Série/Saison 2/E10.mkv", "Série/Saison 2/E2.mkv", @"Série\Saison 1\E1.mkv", "Série/Saison 2" };

        Array.Sort(paths, NaturalPathComparer.Instance);

        Assert.Equal(new[] { @"Série\Saison 1\E1.mkv", "Série/Saison 2", "Série/Saison 2/E2.mkv", "Série/Saison 2/E10.mkv", "Série/Saison 10/E1.mkv" }, paths);
    }
}
