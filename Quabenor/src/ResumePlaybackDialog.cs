using System.Windows;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Offers to resume a media where it was left. Resume is true only for "Reprendre"; starting over,
/// cancelling or closing leave it false.
/// </summary>
internal sealed class ResumePlaybackDialog : Window
{
    internal ResumePlaybackDialog(string title, long positionMilliseconds)
    {
        Width = 440;
        var position = TimeSpan.FromMilliseconds(Math.Max(0, positionMilliseconds));
        var text = position.TotalHours >= 1
            ? $"{(int)position.TotalHours}:{position.Minutes:00}:{position.Seconds:00}"
            : $"{position.Minutes}:{position.Seconds:00}";
        var body = DialogLayout.Text(LocalizationService.Format("Reprendre « {0} » à {1} ?", title, text));
        var restart = DialogLayout.Button("Reprendre au début", () => DialogResult = true);
        DialogLayout.Frame(this, "Reprendre la lecture", body,
            restart,
            DialogLayout.Button("Reprendre", () => { Resume = true; DialogResult = true; }, accent: true));
    }

    public bool Resume { get; private set; }
}
