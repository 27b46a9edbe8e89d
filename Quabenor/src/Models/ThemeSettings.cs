/*
 * Holds the chosen theme, a custom appearance and per-preset accent colours, and turns possibly
 * malformed stored values into usable ones. Both ValidatedCopy methods replace undefined enum
 * values, bad colours and out-of-range numbers with defaults. Effective builds the appearance to
 * render: a validated custom appearance, or a preset with its accent override applied. WithAccent
 * returns a new validated settings object and leaves this one unchanged.
 */
namespace FusePlayer.Models;

public sealed class ThemeSettings
{
    public int Version { get; set; } = 1;
    public FuseTheme Selected { get; set; } = FuseTheme.Dark;
    public ThemeAppearance Custom { get; set; } = new();
    public Dictionary<FuseTheme, string> PresetAccentOverrides { get; set; } = new();

    /// <summary>
    /// Custom entries are dropped from the overrides, and colours are upper-cased so that
    /// WithAccent's comparison with a preset accent matches.
    /// </summary>
    public ThemeSettings ValidatedCopy()
    {
        return new ThemeSettings
        {
            Selected = Enum.IsDefined(Selected) ? Selected : FuseTheme.Dark,
            Custom = (Custom ?? new ThemeAppearance()).ValidatedCopy(),
            PresetAccentOverrides = (PresetAccentOverrides ?? []).
                Where(item => Enum.IsDefined(item.Key) && item.Key != FuseTheme.Custom && ThemeAppearance.IsColor(item.Value)).
                ToDictionary(item => item.Key, item => item.Value.ToUpperInvariant())
        };
    }
    public ThemeAppearance Effective
    {
        get
        {
            var appearance = Selected == FuseTheme.Custom ? (Custom ?? new ThemeAppearance()).ValidatedCopy()
                : ThemeAppearance.Preset(Selected);
            // An invalid stored override is skipped rather than thrown, so the preset's own accent
            // stays.
            if (Selected != FuseTheme.Custom && PresetAccentOverrides is not null
                && PresetAccentOverrides.TryGetValue(Selected, out var accent) && ThemeAppearance.IsColor(accent))
                appearance.Accent = accent.ToUpperInvariant();
            return appearance;
        }
    }

    public ThemeSettings WithAccent(string accent)
    {
        if (!ThemeAppearance.IsColor(accent)) throw new ArgumentException("Accent must be #RRGGBB.", nameof(accent));
        var settings = ValidatedCopy();
        var normalized = accent.ToUpperInvariant();
        // An accent equal to the preset's removes that theme's override, e.g. "#b93d0b" on Light
        // normalizes to "#B93D0B" and deletes the Light entry.
        if (settings.Selected==FuseTheme.Custom) settings.Custom.Accent=normalized;
        else if (normalized==ThemeAppearance.Preset(settings.Selected).Accent)
            settings.PresetAccentOverrides.Remove(settings.Selected);
        else settings.PresetAccentOverrides[settings.Selected]=normalized;
        return settings;
    }
}

public sealed class ThemeAppearance
{
    public FuseTheme BaseTheme { get; set; } = FuseTheme.Dark;
    public string Accent { get; set; } = "#FF7A45";
    public const double MinimumAccentIntensity = 0.5;
    public const double MaximumAccentIntensity = 1.5;
    public const double AccentIntensityStep = 0.25;
    /// <summary>
    /// The same grid NormalizeAccentIntensity snaps to: 0.5 to 1.5 in steps of 0.25.
    /// </summary>
    public static IReadOnlyList<double> AccentIntensityLevels { get; } = Array.AsReadOnly([0.5, 0.75, 1.0, 1.25, 1.5]);
    public double OrangeIntensity { get; set; } = 1.0;
    public ThemeBackground Background { get; set; } = ThemeBackground.Backdrop;
    /// <summary>
    /// ValidatedCopy clamps this to 0 through MaximumTransparency, with non-finite values becoming
    /// 0.
    /// </summary>
    public double Transparency { get; set; }
    public const double MaximumTransparency = 0.25;
    public ThemeTextContrast TextContrast { get; set; } = ThemeTextContrast.Normal;
    public ThemeCardStyle Cards { get; set; } = ThemeCardStyle.Fuse;
    public ThemeCorners Corners { get; set; } = ThemeCorners.Normal;

    public static double NormalizeAccentIntensity(double value)
    {
        var clamped = Math.Clamp(double.IsFinite(value) ? value : 1, MinimumAccentIntensity, MaximumAccentIntensity);
        // Non-finite input becomes 1, then the value is clamped and snapped to the nearest step,
        // e.g. 1.1 gives (1.1-0.5)/0.25 = 2.4, rounded to 2, so 1.0; 0.625 gives 0.5, rounded away
        // from zero to 1, so 0.75.
        return MinimumAccentIntensity + AccentIntensityStep * Math.Round((clamped - MinimumAccentIntensity) / AccentIntensityStep, MidpointRounding.AwayFromZero);
    }

    public static ThemeAppearance Preset(FuseTheme theme)
    {
        var light = theme == FuseTheme.Light;
        return new ThemeAppearance
        {
            BaseTheme = theme == FuseTheme.Custom ? FuseTheme.Dark : theme,
            Accent = theme == FuseTheme.HighContrast ? "#FFD34E" : light ? "#B93D0B" : "#FF7A45",
            Background = theme == FuseTheme.HighContrast ? ThemeBackground.Solid : ThemeBackground.Backdrop,
            TextContrast = theme == FuseTheme.HighContrast ? ThemeTextContrast.HighContrast : ThemeTextContrast.Normal
        };
    }

    public ThemeAppearance ValidatedCopy() => new()
    {
        BaseTheme = Enum.IsDefined(BaseTheme) && BaseTheme != FuseTheme.Custom ? BaseTheme : FuseTheme.Dark,
        Accent = IsColor(Accent) ? Accent.ToUpperInvariant() : "#FF7A45",
        OrangeIntensity = NormalizeAccentIntensity(OrangeIntensity),
        Background = Enum.IsDefined(Background) ? Background : ThemeBackground.Backdrop,
        Transparency = Math.Clamp(double.IsFinite(Transparency) ? Transparency : 0, 0, MaximumTransparency),
        TextContrast = Enum.IsDefined(TextContrast) ? TextContrast : ThemeTextContrast.Normal,
        Cards = Enum.IsDefined(Cards) ? Cards : ThemeCardStyle.Fuse,
        Corners = Enum.IsDefined(Corners) ? Corners : ThemeCorners.Normal
    };

    /// <summary>
    /// Needs '#' plus six hex digits of either case: "#1a2B3c" passes, "#FFF" fails.
    /// </summary>
    public static bool IsColor(string? value) => value is { Length: 7 } && value[0] == '#'
        && value[1..].All(char.IsAsciiHexDigit);
}
