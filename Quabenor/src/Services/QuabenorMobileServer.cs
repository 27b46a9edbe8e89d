using System.Threading;

namespace FusePlayer.Services;

/// <summary>The phone server's view of the optional relay, for the settings panel.</summary>
internal static class QuabenorMobileServer
{
    /// <summary>
    /// Reads the relay status at once. Its awaits never resume on the caller's context, so waiting
    /// here cannot deadlock the UI thread; the loopback probes are bounded by a 2-second timeout.
    /// </summary>
    internal static QuabenorRelayStatus CheckRelay() =>
        QuabenorRelayStatus.ReadAsync(CancellationToken.None).GetAwaiter().GetResult();
}
