using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Playback;
using FusePlayer.Services;

namespace FusePlayer;

// Window: the player's seek queue, time texts, seek preview, chapter markers, play/pause visuals,
// framing and the small player dialogs.
public partial class MainWindow
{
    // state
    private double _seekPreviewSurfaceX;
    // state
    private List<AdaptiveAudioDisplayMappingData> _adaptiveAudioDisplayMappings = [];
    // state
    private AboutQuabenorView? _aboutDialog;

    /// <summary>Aspect presets: "no" keeps the file's own aspect.</summary>
    private static readonly (string Label, string Value)[] VideoAspectOptions =
    [
        ("Automatique", "no"), ("16:9", "16:9"), ("4:3", "4:3"), ("16:10", "16:10"), ("21:9", "21:9"),
        ("1.85:1", "1.85:1"), ("2.35:1", "2.35:1"), ("2.39:1", "2.39:1"), ("1:1", "1:1")
    ];

    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>"m:ss" below an hour with minutes padded ("05:07"), else "h:mm:ss"; ".fff" on demand.</summary>
    private static string FormatTime(long milliseconds, bool forceMilliseconds = false)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        var text = time.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{time.Minutes:00}:{time.Seconds:00}");
        return forceMilliseconds
            ? string.Create(CultureInfo.InvariantCulture, $"{text}.{time.Milliseconds:000}")
            : text;
    }

    /// <summary>
    /// Keeps the latest target and sends it after a short pause (70 ms), so a burst of keys or
    /// wheel steps makes one seek. flushCache sends it at once.
    /// </summary>
    private void QueueSeek(long position, bool flushCache = false)
    {
        if (_currentIndex < 0 || _currentMedia is null)
        {
            return;
        }

        var length = _mediaPlayer.Length;
        _pendingSeekTarget = length > 0 ? Math.Clamp(position, 0, length) : Math.Max(0, position);
        _seekCommitRequested = true;
        UpdateTimelineText(_pendingSeekTarget.Value, length);
        _seekCommitTimer.Stop();
        if (flushCache)
        {
            CommitPendingSeek();
            return;
        }

        _seekCommitTimer.Start();
    }

    private void CommitPendingSeek()
    {
        _seekCommitTimer.Stop();
        TrySendPendingSeek();
    }

    /// <summary>Seeks by delta milliseconds from where the player is, or is about to be.</summary>
    private void SeekRelative(long deltaMilliseconds)
    {
        if (_currentIndex < 0 || _currentMedia is null || deltaMilliseconds == 0)
        {
            return;
        }

        QueueSeek(SeekAwarePlaybackPosition + deltaMilliseconds);
    }

    /// <summary>Runs work from a background thread on the window's thread, unless it is closing.</summary>
    private void Dispatch(Action action)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isClosing)
            {
                action();
            }
        }));
    }

    /// <summary>
    /// Shows the time (and chapter) under x, in seek-surface pixels, and returns its ratio of the
    /// media. The track is inset by 8 px on both sides.
    /// </summary>
    private double ShowSeekPreview(double x)
    {
        var innerWidth = Math.Max(1, SeekSurface.ActualWidth - 16);
        var ratio = Math.Clamp((x - 8) / innerWidth, 0, 1);
        var time = (long)(Math.Max(0, _mediaPlayer.Length) * ratio);
        SeekPreviewText.Text = FormatTime(time, _showTimelineMilliseconds);
        var chapter = _chapterMarkers?.LastOrDefault(marker => marker.TimeOffset <= time);
        SeekPreviewChapterText.Text = chapter?.Name ?? string.Empty;
        SeekPreviewChapterText.Visibility = string.IsNullOrWhiteSpace(chapter?.Name) ? Visibility.Collapsed : Visibility.Visible;
        _seekPreviewSurfaceX = x;
        SeekPreviewPopup.Visibility = Visibility.Visible;
        PositionSeekPreview();
        return ratio;
    }

    /// <summary>Centres the preview above its point on the seek surface, kept inside the layer.</summary>
    private void PositionSeekPreview()
    {
        if (SeekPreviewPopup.Visibility != Visibility.Visible || !SeekSurface.IsVisible || !SeekPreviewLayer.IsVisible)
        {
            return;
        }

        var anchor = SeekSurface.TranslatePoint(new Point(Math.Clamp(_seekPreviewSurfaceX, 0, SeekSurface.ActualWidth), 0), SeekPreviewLayer);
        SeekPreviewPopup.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = SeekPreviewPopup.DesiredSize;
        Canvas.SetLeft(SeekPreviewPopup, Math.Clamp(anchor.X - size.Width / 2, 0, Math.Max(0, SeekPreviewLayer.ActualWidth - size.Width)));
        Canvas.SetTop(SeekPreviewPopup, Math.Max(0, anchor.Y - size.Height - 8));
    }

    /// <summary>One thin tick per chapter after the first, placed on the inset track.</summary>
    private void UpdateChapterMarkerLayout(double surfaceWidth, long mediaLength)
    {
        if (ChapterMarkersCanvas is null)
        {
            return;
        }

        var markers = _chapterMarkersReady && mediaLength > 0 && _chapterMarkers is not null
            ? _chapterMarkers.Where(marker => marker.TimeOffset > 0 && marker.TimeOffset < mediaLength).ToArray()
            : [];
        var children = ChapterMarkersCanvas.Children;
        while (children.Count > markers.Length)
        {
            children.RemoveAt(children.Count - 1);
        }
        while (children.Count < markers.Length)
        {
            var tick = new Rectangle { Width = 2, Height = 6, IsHitTestVisible = false, Opacity = 0.85 };
            tick.SetResourceReference(Shape.FillProperty, "TextPrimaryShade014");
            children.Add(tick);
        }

        var innerWidth = Math.Max(0, surfaceWidth - 16);
        for (int index = 0; index < markers.Length; index++)
        {
            var left = 8 + innerWidth * markers[index].TimeOffset / mediaLength - 1;
            Canvas.SetLeft(children[index], Math.Round(left));
            Canvas.SetTop(children[index], Math.Max(0, (ChapterMarkersCanvas.ActualHeight - 6) / 2));
        }
    }

    /// <summary>
    /// Applies chapter descriptions read in the background. A load for an earlier media
    /// (another generation) is dropped; an empty read of a file that has chapters is tried again
    /// on a later tick.
    /// </summary>
    private void CompleteChapterMarkerLoad(int generation, long mediaLength, int chapterCount, ChapterDescription[] descriptions)
    {
        if (_isClosing || generation != _chapterMediaGeneration)
        {
            return;
        }

        _chapterMarkerLoadInProgress = false;
        var markers = descriptions
            .Where(description => description.TimeOffset >= 0 && (mediaLength <= 0 || description.TimeOffset < mediaLength))
            .OrderBy(description => description.TimeOffset)
            .Select((description, index) => new ChapterMarkerInfo(index, description.TimeOffset,
                string.IsNullOrWhiteSpace(description.Name)
                    ? LocalizationService.Format("Chapitre {0}", index + 1)
                    : description.Name))
            .ToList();
        if (markers.Count == 0 && chapterCount > 0)
        {
            return;
        }

        _chapterMarkers = markers;
        _chapterMarkersReady = true;
        InvalidateChapterSkipPlan();
        UpdateChapterMarkerLayout(SeekSurface.ActualWidth, mediaLength);
    }

    /// <summary>
    /// Sizes the time fields for the widest text the current duration can show, so the digits do
    /// not push the bar around while the time runs.
    /// </summary>
    private void UpdatePlayerTimeFieldWidths(long elapsedMilliseconds, long durationMilliseconds)
    {
        var longest = Math.Max(Math.Max(0, elapsedMilliseconds), Math.Max(0, durationMilliseconds));
        // Every digit becomes 0, the widest in tabular fonts: 1:23:45 measures as 0:00:00.
        var pattern = new string(FormatTime(longest, _showTimelineMilliseconds)
            .Select(character => char.IsDigit(character) ? '0' : character).ToArray());
        ElapsedText.MinWidth = MeasureText(ElapsedText, pattern);
        DurationText.MinWidth = MeasureText(DurationText, "-" + pattern);
    }

    private static double MeasureText(TextBlock block, string text)
    {
        var typeface = new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch);
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, block.FlowDirection, typeface,
            block.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(block).PixelsPerDip);
        return Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);
    }

    /// <summary>Seeks to the next chapter start; false when there is none after the position.</summary>
    private bool TryPlayNextChapter()
    {
        if (!_chapterMarkersReady || _chapterMarkers is not { Count: > 0 })
        {
            return false;
        }

        var position = SeekAwarePlaybackPosition;
        // Same 250 ms tolerance as the chapters menu: a chapter starting just after the position
        // is the current one.
        var next = _chapterMarkers.FirstOrDefault(marker => marker.TimeOffset > position + 250);
        if (next is null)
        {
            return false;
        }

        QueueSeek(next.TimeOffset);
        ShowToast(string.IsNullOrWhiteSpace(next.Name) ? LocalizationService.Get("Chapitre suivant") : next.Name);
        return true;
    }

    /// <summary>
    /// Seeks to the start of the chapter before the current one; false when the position is in
    /// the first chapter.
    /// </summary>
    private bool TryPlayPreviousChapter()
    {
        if (!_chapterMarkersReady || _chapterMarkers is not { Count: > 0 })
        {
            return false;
        }

        var position = SeekAwarePlaybackPosition;
        var currentIndex = _chapterMarkers.FindLastIndex(marker => marker.TimeOffset <= position + 250);
        if (currentIndex <= 0)
        {
            return false;
        }

        var previous = _chapterMarkers[currentIndex - 1];
        QueueSeek(previous.TimeOffset);
        ShowToast(string.IsNullOrWhiteSpace(previous.Name) ? LocalizationService.Get("Chapitre précédent") : previous.Name);
        return true;
    }

    private void SetPlayPauseVisual(bool playing)
    {
        PlayGlyph.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
        PauseGlyph.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        UpdateLibraryMiniPlayerPlayPauseGlyph(playing);
    }

    /// <summary>The engine state line of the mini player, in the given colour (#AARRGGBB).</summary>
    private void SetEngineState(string text, string color)
    {
        LibraryMiniPlayerStateText.Text = LocalizationService.Get(text);
        LibraryMiniPlayerStateText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private void StopDisplayRefreshSession(string reason)
    {
        _displayRefreshService.EndSession(reason);
    }

    /// <summary>While a video plays, neither the display nor the system may go to sleep.</summary>
    private void UpdateSystemPlaybackAwakeState(bool playing)
    {
        bool keepAwake = playing && !_isClosing && _currentMedia is not null && _mediaPlayer.VideoTrackCount > 0;
        SetThreadExecutionState(keepAwake ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
    }

    /// <summary>mpv's video-zoom is a power of two: 100 % is 0, 200 % is 1.</summary>
    private static double ZoomPercentToMpv(int percent) => Math.Log2(Math.Max(1, percent) / 100.0);

    private AudioDeviceDescription[] GetAvailableAudioDevices() => _mediaPlayer.AudioDeviceDescriptions();

    /// <summary>Zoom and pan need a video on screen; without one the user is told why nothing happens.</summary>
    private bool EnsureManualVideoFraming()
    {
        if (_currentMedia is not null && _mediaPlayer.VideoTrackCount > 0)
        {
            return true;
        }

        ShowToast(LocalizationService.Get("Aucune vidéo à cadrer"));
        return false;
    }

    private void UpdateVideoFramingLabels()
    {
        var percent = (int)Math.Round(Math.Pow(2, _videoZoom) * 100.0);
        VideoPanStatusText.Text = LocalizationService.Format("Cadrage • zoom {0} % • glisser pour déplacer, molette pour zoomer", percent);
        VideoZoomMenuItem.Header = LocalizationService.Format("Zoom ({0} %)", percent);
        VideoPanButton.ToolTip = LocalizationService.Get(_videoPanModeEnabled ? "Quitter le cadrage" : "Cadrer la vidéo");
    }

    /// <summary>
    /// Shows the About window (one at a time). startUpdateDownload starts an update check in it
    /// at once.
    /// </summary>
    private void OpenAboutDialog(bool startUpdateDownload)
    {
        if (_aboutDialog is not null && Window.GetWindow(_aboutDialog) is { } open)
        {
            SecondaryWindowService.EnsureInFront(open);
        }
        else
        {
            var view = new AboutQuabenorView();
            var window = new Window
            {
                Title = LocalizationService.Get("À propos de Quabenor"),
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            window.Closed += (_, _) => _aboutDialog = null;
            _aboutDialog = view;
            SecondaryWindowService.Show(window, this);
        }

        if (startUpdateDownload)
        {
            _aboutDialog?.BeginUpdateCheck();
        }
    }
}
