/*
 * A public enum of two user flags per media item, numbered from one, so the default zero matches
 * neither.
 */
using System.Text.Json;

namespace FusePlayer.Services;

public enum MediaUserStateField
{
    Watchlist = 1,
    Hidden = 2,
}
