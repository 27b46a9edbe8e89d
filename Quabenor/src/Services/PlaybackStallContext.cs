namespace FusePlayer.Services;

/// <summary>
/// What the window was showing when the flight recorder last sampled it; written as is into
/// stall reports.
/// </summary>
internal sealed record PlaybackStallContext(
    string View,
    string? Location,
    bool Fullscreen,
    bool ModalOpen,
    DateTime SampledUtc);
