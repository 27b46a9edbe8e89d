using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The video, audio and subtitle delays of the playing media, and the automatic audio and subtitle
/// alignment. The window applies each change it is told about through the events, and reports back
/// with SetSynchronization and the two Set…AlignmentState methods.
/// </summary>
internal sealed class TrackSyncDialog : Window
{
    private readonly TextBox _video;
    private readonly TextBox _audio;
    private readonly TextBox _subtitle;
    private readonly TextBlock _audioState = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _subtitleState = DialogLayout.Text(string.Empty, secondary: true);
    private readonly Button _audioAnalyze;
    private readonly Button _audioKeep;
    private readonly Button _audioRestore;
    private readonly Button _subtitleAnalyze;
    private readonly Button _subtitleRestore;
    private readonly Button _subtitleSave;
    private bool _updating;

    internal TrackSyncDialog(TrackSynchronization synchronization)
    {
        Width = 520;
        _video = Delay();
        _audio = Delay();
        _subtitle = Delay();
        _audioAnalyze = DialogLayout.Button("Analyser", () => AudioAlignmentRequested?.Invoke(this, EventArgs.Empty));
        _audioKeep = DialogLayout.Button("Conserver", () => AudioAlignmentKeepRequested?.Invoke(this, EventArgs.Empty));
        _audioRestore = DialogLayout.Button("Restaurer", () => AudioAlignmentRestoreRequested?.Invoke(this, EventArgs.Empty));
        _subtitleAnalyze = DialogLayout.Button("Analyser", () => SubtitleAlignmentRequested?.Invoke(this, EventArgs.Empty));
        _subtitleRestore = DialogLayout.Button("Restaurer", () => SubtitleAlignmentRestoreRequested?.Invoke(this, EventArgs.Empty));
        _subtitleSave = DialogLayout.Button("Enregistrer une copie…", () => SubtitleAlignmentSaveRequested?.Invoke(this, EventArgs.Empty));

        var body = new StackPanel();
        body.Children.Add(DialogLayout.Field("Décalage vidéo (ms)", _video));
        body.Children.Add(DialogLayout.Field("Décalage audio (ms)", _audio));
        body.Children.Add(DialogLayout.Field("Décalage des sous-titres (ms)", _subtitle));
        body.Children.Add(DialogLayout.Field("Alignement automatique de l’audio", Row(_audioAnalyze, _audioKeep, _audioRestore)));
        body.Children.Add(_audioState);
        body.Children.Add(DialogLayout.Field("Alignement automatique des sous-titres", Row(_subtitleAnalyze, _subtitleRestore, _subtitleSave)));
        body.Children.Add(_subtitleState);
        DialogLayout.Frame(this, "Synchronisation des pistes", body,
            DialogLayout.Button("Réinitialiser", () => Apply(new TrackSynchronization(0, 0, 0))),
            DialogLayout.Button("Fermer", Close, accent: true));
        SetSynchronization(synchronization);
        SetAudioAlignmentState(false, false, string.Empty);
        SetSubtitleAlignmentState(false, false, string.Empty);
    }

    /// <summary>
    /// Raised with the new delays when the user changes one.
    /// </summary>
    public event EventHandler<TrackSynchronization>? SynchronizationChanged;
    public event EventHandler? AudioAlignmentRequested;
    public event EventHandler? AudioAlignmentKeepRequested;
    public event EventHandler? AudioAlignmentRestoreRequested;
    public event EventHandler? SubtitleAlignmentRequested;
    public event EventHandler? SubtitleAlignmentRestoreRequested;
    public event EventHandler? SubtitleAlignmentSaveRequested;

    /// <summary>
    /// Shows the delays in force without raising SynchronizationChanged.
    /// </summary>
    internal void SetSynchronization(TrackSynchronization synchronization)
    {
        _updating = true;
        _video.Text = synchronization.VideoMilliseconds.ToString(CultureInfo.InvariantCulture);
        _audio.Text = synchronization.AudioMilliseconds.ToString(CultureInfo.InvariantCulture);
        _subtitle.Text = synchronization.SubtitleMilliseconds.ToString(CultureInfo.InvariantCulture);
        _updating = false;
    }

    /// <summary>
    /// While busy the analyze button cancels; Keep and Restore need a pending preview.
    /// </summary>
    internal void SetAudioAlignmentState(bool busy, bool canKeep, string message)
    {
        _audioAnalyze.Content = LocalizationService.Get(busy ? "Annuler" : "Analyser");
        _audioKeep.IsEnabled = _audioRestore.IsEnabled = !busy && canKeep;
        _audioState.Text = message;
    }

    internal void SetSubtitleAlignmentState(bool busy, bool canSave, string message)
    {
        _subtitleAnalyze.Content = LocalizationService.Get(busy ? "Annuler" : "Analyser");
        _subtitleRestore.IsEnabled = _subtitleSave.IsEnabled = !busy && canSave;
        _subtitleState.Text = message;
    }

    private TextBox Delay()
    {
        var box = DialogLayout.TextBox("0");
        box.TextChanged += (_, _) =>
        {
            if (_updating || !TryRead(out var synchronization)) return;
            SynchronizationChanged?.Invoke(this, synchronization);
        };
        return box;
    }

    private void Apply(TrackSynchronization synchronization)
    {
        SetSynchronization(synchronization);
        SynchronizationChanged?.Invoke(this, synchronization);
    }

    private bool TryRead(out TrackSynchronization synchronization)
    {
        synchronization = null!;
        if (!long.TryParse(_video.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var video)
            || !long.TryParse(_audio.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var audio)
            || !long.TryParse(_subtitle.Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var subtitle))
            return false;
        synchronization = new TrackSynchronization(video, audio, subtitle);
        return true;
    }

    private static StackPanel Row(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons)
        {
            if (row.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        return row;
    }
}
