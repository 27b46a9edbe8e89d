/*
 * Media kind of a library entry, with Unknown as the zero default.
 */
namespace FusePlayer.Services;

internal enum LibraryMediaKind
{
    Unknown = 0,
    Movie = 1,
    Series = 2
}
