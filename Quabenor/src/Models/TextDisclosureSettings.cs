/*
 * Switches for showing media synopses and actor biographies, both on by default.
 */
namespace FusePlayer.Models;

public sealed record TextDisclosureSettings
{
    public bool MediaSynopsisEnabled { get; init; } = true;
    public bool ActorBiographyEnabled { get; init; } = true;
}
