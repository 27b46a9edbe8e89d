namespace FusePlayer.Models;

/// <summary>
/// What a chapter name marks. Intro, recap and credits can be skipped; a protected scene never is.
/// </summary>
public enum ChapterSkipKind
{
    Intro,
    Recap,
    Credits,
    ProtectedScene
}
