using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Shows the title of the media that just started over the video, top left, and fades it
    /// out after three seconds. The title is the library's display title, else the file name.
    /// </summary>
    private void ShowStartupTitleOverlay()
    {
        if (_isClosing || _currentMedia is not { } media) return;
        string title = _libraryMetadataByFile.GetValueOrDefault(media.Location)?.DisplayTitle is { Length: > 0 } known
            ? known
            : Path.GetFileNameWithoutExtension(media.Location);
        if (string.IsNullOrWhiteSpace(title)) return;
        var text = new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 32,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(48, 40, 48, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.8 }
        };
        VideoOverlay.Children.Add(text);
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600))
        {
            BeginTime = TimeSpan.FromSeconds(3)
        };
        fade.Completed += (_, _) => VideoOverlay.Children.Remove(text);
        text.BeginAnimation(OpacityProperty, fade);
    }
}
