using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Asks for a position in the playing media, as h:mm:ss(.fff), mm:ss or a number of seconds. The
/// position is clamped to the media's length when that is known.
/// </summary>
internal sealed class GoToTimeDialog : Window
{
    private readonly long _lengthMilliseconds;
    private readonly TextBox _time;
    private readonly TextBlock _error = DialogLayout.Text(string.Empty, secondary: true);

    internal GoToTimeDialog(long currentMilliseconds, long lengthMilliseconds)
    {
        Width = 360;
        _lengthMilliseconds = lengthMilliseconds;
        _time = DialogLayout.TextBox(PlaybackTimeText.Format(Math.Max(0, currentMilliseconds)));
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Field("Position (h:mm:ss)", _time));
        if (lengthMilliseconds > 0)
            body.Children.Add(DialogLayout.Text(LocalizationService.Format("Durée : {0}", PlaybackTimeText.Format(lengthMilliseconds)), secondary: true));
        body.Children.Add(_error);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Aller à", body, cancel, DialogLayout.Button("Aller", Go, accent: true));
        Loaded += (_, _) => { _time.Focus(); _time.SelectAll(); };
    }

    public long TargetMilliseconds { get; private set; }

    private void Go()
    {
        if (!PlaybackTimeText.TryParse(_time.Text, out var milliseconds))
        {
            _error.Text = LocalizationService.Get("Position invalide. Exemple : 1:02:30");
            return;
        }
        TargetMilliseconds = _lengthMilliseconds > 0 ? Math.Min(milliseconds, _lengthMilliseconds) : milliseconds;
        DialogResult = true;
    }
}

/// <summary>
/// The position text of the go-to dialog.
/// </summary>
internal static class PlaybackTimeText
{
    /// <summary>
    /// Reads "h:mm:ss", "mm:ss" or "ss", each with optional decimals on the seconds (dot or comma).
    /// Minutes and seconds after the first part must stay below 60.
    /// </summary>
    internal static bool TryParse(string? text, out long milliseconds)
    {
        milliseconds = 0;
        var parts = (text ?? string.Empty).Trim().Replace(',', '.').Split(':');
        if (parts.Length is < 1 or > 3 || parts.Any(string.IsNullOrWhiteSpace)) return false;
        if (!double.TryParse(parts[^1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds)) return false;
        double total = seconds;
        double scale = 60;
        for (int index = parts.Length - 2; index >= 0; index--)
        {
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return false;
            if (index > 0 && value >= 60) return false;
            total += value * scale;
            scale *= 60;
        }
        if (parts.Length > 1 && seconds >= 60) return false;
        milliseconds = (long)Math.Round(total * 1000);
        return true;
    }

    internal static string Format(long milliseconds)
    {
        var time = TimeSpan.FromMilliseconds(milliseconds);
        var text = $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
        return time.Milliseconds > 0 ? text + "." + time.Milliseconds.ToString("000", CultureInfo.InvariantCulture) : text;
    }
}
