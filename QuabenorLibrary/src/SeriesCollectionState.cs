/*
 * An internal enum of series collection states, where the default value zero is Unknown.
 */
using System.Text.Json;

namespace FusePlayer.Services;

internal enum SeriesCollectionState
{
    Unknown = 0,
    Complete = 1,
    Incomplete = 2,
}
