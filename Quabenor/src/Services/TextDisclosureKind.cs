/*
 * Text kinds handled by disclosure: media synopsis and actor biography.
 */
namespace FusePlayer.Services;

internal enum TextDisclosureKind
{
    MediaSynopsis = 0,
    ActorBiography = 1
}
