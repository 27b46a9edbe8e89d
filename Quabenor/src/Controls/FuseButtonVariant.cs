namespace FusePlayer.Controls;

/// <summary>
/// The look a button asks its chrome for. Auto (the default) lets the chrome choose from the
/// button's own brushes.
/// </summary>
public enum FuseButtonVariant
{
    Auto = 0,
    Accent,
    Secondary,
    Text,
    Danger,
    Icon,
    Card,
    Navigation,
    Disclosure,
    Close,
    CaptionMinimize,
    CaptionMaximize
}
