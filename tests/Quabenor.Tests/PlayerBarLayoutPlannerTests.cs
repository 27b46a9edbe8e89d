using FusePlayer.Services;
using Xunit;

namespace Quabenor.Tests;

public class PlayerBarLayoutPlannerTests
{
    private static PlayerCommandMeasure Command(string id, PlayerCommandZone zone, double width) => new(id, zone, width, width);

    [Fact]
    public void WideBarKeepsCenterAtMidpointAndSidesAtEdges()
    {
        var plan = PlayerBarLayoutPlanner.Create(400,
            [Command("a", PlayerCommandZone.Left, 40), Command("p", PlayerCommandZone.Center, 100), Command("v", PlayerCommandZone.Right, 40)]);

        Assert.Equal("Normal", plan.Density);
        Assert.Equal(34, plan.Height);
        Assert.Equal([0d, 150d, 360d], plan.Commands.Select(command => command.X));
        Assert.True(plan.HasValidBounds);
        Assert.False(plan.HasOverlaps);
    }

    [Fact]
    public void NarrowBarStacksCenterAboveSides()
    {
        var plan = PlayerBarLayoutPlanner.Create(120,
            [Command("a", PlayerCommandZone.Left, 50), Command("p", PlayerCommandZone.Center, 60), Command("v", PlayerCommandZone.Right, 50)]);

        Assert.Equal("Stacked", plan.Density);
        Assert.Equal(72, plan.Height);
        var center = plan.Commands.Single(command => command.Id == "p");
        Assert.Equal((30d, 0d), (center.X, center.Y));
        Assert.All(plan.Commands.Where(command => command.Id != "p"), command => Assert.Equal(38, command.Y));
        Assert.True(plan.HasValidBounds);
        Assert.False(plan.HasOverlaps);
    }
}
