/*
 * Holds a finished player bar layout as rectangles placed in a bar of given size, and checks two
 * rules: each rectangle lies inside the bar, and no two non-empty rectangles overlap. Both checks
 * allow a 1e-7 tolerance for rounding.
 */
using System.Collections.Generic;
using System.Linq;

namespace FusePlayer.Services;

public readonly record struct PlayerCommandPlacement(
    string Id,
    PlayerCommandZone Zone,
    double X,
    double Y,
    double Width,
    double Height);

public sealed record PlayerBarLayoutPlan(
    double Width,
    double Height,
    string Density,
    double Gap,
    double CenterX,
    double CenterWidth,
    IReadOnlyList<PlayerCommandPlacement> Commands)
{
    /// <summary>
    /// Adding the four values makes one NaN or infinity fail the finiteness test; an empty list
    /// counts as valid.
    /// </summary>
    public bool HasValidBounds => Commands.All(command =>
        double.IsFinite(command.X + command.Y + command.Width + command.Height)
        && command.X >= -0.0000001d
        && command.Y >= -0.0000001d
        && command.Width >= 0
        && command.Height >= 0
        && command.X + command.Width <= Width + 0.0000001d
        && command.Y + command.Height <= Height + 0.0000001d);

    /// <summary>
    /// Each command is paired with every later one, giving n(n-1)/2 tests. Zero-size rectangles
    /// never overlap, and shared edges (X 0 width 10 beside X 10) do not count.
    /// </summary>
    public bool HasOverlaps => Commands
        .SelectMany((first, index) => Commands.Skip(index + 1).Select(second => (first, second)))
        .Any(pair => pair.first.Width > 0
            && pair.second.Width > 0
            && pair.first.Height > 0
            && pair.second.Height > 0
            && pair.first.X < pair.second.X + pair.second.Width - 0.0000001d
            && pair.second.X < pair.first.X + pair.first.Width - 0.0000001d
            && pair.first.Y < pair.second.Y + pair.second.Height - 0.0000001d
            && pair.second.Y < pair.first.Y + pair.first.Height - 0.0000001d);
}
