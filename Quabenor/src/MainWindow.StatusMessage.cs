using FusePlayer.Services;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Short status messages for the user: a warning shows as a toast and is kept in the
    /// diagnostic log.
    /// </summary>
    private StatusMessageChannel StatusMessage => new(this);

    private readonly struct StatusMessageChannel(MainWindow owner)
    {
        internal void Warn(string message)
        {
            DiagnosticLogService.Warn(message);
            owner.ShowToast(message);
        }
    }
}
