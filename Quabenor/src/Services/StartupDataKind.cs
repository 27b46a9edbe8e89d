/*
 * Kinds of data at startup, with Infrastructure as the zero default.
 */
namespace FusePlayer.Services;

internal enum StartupDataKind
{
    Infrastructure = 0,
    UserAuthoritative = 1,
    Derived = 2,
    Presentation = 3
}
