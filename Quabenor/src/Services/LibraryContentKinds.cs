/*
 * Bit flags for content kinds; Mixed is Movies and Series combined, value 3.
 */
namespace FusePlayer.Services;

[Flags]
internal enum LibraryContentKinds
{
    None = 0,
    Movies = 1,
    Series = 2,
    Other = 4,
    Mixed = Movies | Series
}
