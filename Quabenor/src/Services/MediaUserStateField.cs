/*
 * Per-media user flags; numbering starts at 1, so default zero matches neither.
 */
namespace FusePlayer.Services;

public enum MediaUserStateField
{
    Watchlist = 1,
    Hidden = 2
}
