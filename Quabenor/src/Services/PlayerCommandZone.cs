/*
 * Horizontal zones for player commands: left, center and right.
 */
namespace FusePlayer.Services;

public enum PlayerCommandZone
{
    Left = 0,
    Center = 1,
    Right = 2
}
