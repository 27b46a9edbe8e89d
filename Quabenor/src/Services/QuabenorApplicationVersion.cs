/*
 * Reads the assembly version once, using 0.0.0 when there is none.
 */
using System;

namespace FusePlayer.Services;

internal static class QuabenorApplicationVersion
{
    internal static Version Current { get; } =
        typeof(QuabenorApplicationVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// An undefined Build is -1, so it is clamped: 2.3 gives "V2.3.0".
    /// </summary>
    internal static string Label =>
        $"V{Current.Major}.{Current.Minor}.{Math.Max(0, Current.Build)}";
}
