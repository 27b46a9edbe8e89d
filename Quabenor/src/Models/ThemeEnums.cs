namespace FusePlayer.Models;

/// <summary>
/// The numbers are the ones saved in session.json and read back by PlayerSettingsTransfer
/// (0 Dark, 1 Oled, 2 Light, 3 HighContrast, 4 Custom).
/// </summary>
public enum FuseTheme
{
    Dark = 0,
    Oled = 1,
    Light = 2,
    HighContrast = 3,
    Custom = 4
}

/// <summary>
/// In each of the following, 0 is the value a ThemeAppearance starts with.
/// </summary>
public enum ThemeBackground
{
    Backdrop = 0,
    Solid,
    MutedBackdrop
}

/// <summary>
/// Soft (the settings' name) and Low (the theme's) are the same reduced contrast.
/// </summary>
public enum ThemeTextContrast
{
    Normal = 0,
    Low,
    High,
    HighContrast,
    Soft = Low
}

public enum ThemeCardStyle
{
    Fuse = 0,
    Minimal,
    Emphasized,
    None
}

public enum ThemeCorners
{
    Normal = 0,
    Square,
    Slight,
    Rounded
}
