namespace FusePlayer.Models;

public enum DisplayRefreshMode
{
    Disabled = 0,
    FullscreenOnly,
    DuringPlayback
}

/// <summary>
/// PlayerScreen is 0: the default target is the screen the player is on.
/// </summary>
public enum DisplayRefreshTarget
{
    PlayerScreen = 0,
    PrimaryScreen,
    SpecificScreen,
    CurrentScreen = PlayerScreen
}

/// <summary>
/// Switching the screen's refresh rate to the video's frame rate during playback.
/// </summary>
public sealed class DisplayRefreshSettings
{
    public const double MaximumDelaySeconds = 30;

    public DisplayRefreshMode Mode { get; set; }
    public DisplayRefreshTarget Target { get; set; }
    public string DisplayId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public double DelaySeconds { get; set; }
    public double? CustomDelaySeconds { get; set; }
    public bool RestoreAfterPlayback { get; set; } = true;

    /// <summary>
    /// Undefined modes and targets fall back to Disabled and the player's screen; delays outside
    /// 0–30 seconds (or not numbers) fall back to 0, and a custom delay to none.
    /// </summary>
    public DisplayRefreshSettings ValidatedCopy() => new()
    {
        Mode = Enum.IsDefined(Mode) ? Mode : DisplayRefreshMode.Disabled,
        Target = Enum.IsDefined(Target) ? Target : DisplayRefreshTarget.PlayerScreen,
        DisplayId = DisplayId?.Trim() ?? string.Empty,
        DisplayName = DisplayName?.Trim() ?? string.Empty,
        DelaySeconds = IsDelay(DelaySeconds) ? DelaySeconds : 0,
        CustomDelaySeconds = CustomDelaySeconds is { } custom && IsDelay(custom) ? custom : null,
        RestoreAfterPlayback = RestoreAfterPlayback
    };

    private static bool IsDelay(double seconds) => seconds is >= 0 and <= MaximumDelaySeconds;
}
