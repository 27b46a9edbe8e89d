using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Shortens a long text block to a few lines with a "show more" button in its toggle panel, when
/// disclosure is enabled for its kind (TextDisclosureService); otherwise the whole text shows.
/// The button appears only when the text actually overflows at the current width. A new text for
/// another key (another film, another person) starts collapsed.
/// </summary>
internal sealed class ExpandableTextController : IDisposable
{
    private readonly TextBlock _text;
    private readonly Panel _togglePanel;
    private readonly TextDisclosureKind _kind;
    private readonly Button _toggle;
    private object? _key;
    private bool _disposed;

    public ExpandableTextController(TextBlock text, Panel togglePanel, TextDisclosureKind kind)
    {
        _text = text;
        _togglePanel = togglePanel;
        _kind = kind;
        _toggle = new Button { Padding = new Thickness(0, 2, 0, 2), Cursor = System.Windows.Input.Cursors.Hand };
        _toggle.SetResourceReference(FrameworkElement.StyleProperty, "FuseSettingsButton");
        _toggle.Click += Toggle_OnClick;
        _togglePanel.Children.Add(_toggle);
        _text.TextWrapping = TextWrapping.Wrap;
        _text.SizeChanged += Text_OnSizeChanged;
        TextDisclosureService.Changed += Refresh;
        Refresh();
    }

    public bool Expanded { get; private set; }

    /// <summary>
    /// Synopses collapse to 4 lines, biographies to 6.
    /// </summary>
    private int CollapsedLines => _kind == TextDisclosureKind.MediaSynopsis ? 4 : 6;

    public void SetText(string text, object? key)
    {
        if (!Equals(key, _key))
            Expanded = false;
        _key = key;
        _text.Text = text;
        Refresh();
    }

    public void Reset()
    {
        Expanded = false;
        _key = null;
        Refresh();
    }

    public void RestoreExpanded(bool expanded)
    {
        Expanded = expanded;
        Refresh();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        TextDisclosureService.Changed -= Refresh;
        _text.SizeChanged -= Text_OnSizeChanged;
        _toggle.Click -= Toggle_OnClick;
        _togglePanel.Children.Remove(_toggle);
    }

    private void Toggle_OnClick(object sender, RoutedEventArgs e)
    {
        Expanded = !Expanded;
        Refresh();
    }

    private void Text_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            Refresh();
    }

    private void Refresh()
    {
        if (_disposed)
            return;
        if (!_text.Dispatcher.CheckAccess())
        {
            _text.Dispatcher.BeginInvoke(Refresh);
            return;
        }
        var collapsible = TextDisclosureService.IsEnabled(_kind) && Overflows();
        _text.MaxHeight = collapsible && !Expanded ? CollapsedHeight() : double.PositiveInfinity;
        _text.TextTrimming = collapsible && !Expanded ? TextTrimming.WordEllipsis : TextTrimming.None;
        _toggle.Content = LocalizationService.Get(Expanded ? "Afficher moins" : "Afficher plus");
        _togglePanel.Visibility = collapsible ? Visibility.Visible : Visibility.Collapsed;
    }

    private double CollapsedHeight()
    {
        var line = double.IsNaN(_text.LineHeight) || _text.LineHeight <= 0 ? _text.FontSize * _text.FontFamily.LineSpacing : _text.LineHeight;
        return Math.Ceiling(line * CollapsedLines);
    }

    /// <summary>
    /// Measures the whole text at the block's current width; before layout (no width yet) the
    /// text counts as not overflowing.
    /// </summary>
    private bool Overflows()
    {
        if (_text.ActualWidth <= 0 || string.IsNullOrEmpty(_text.Text))
            return false;
        var probe = new TextBlock
        {
            Text = _text.Text, TextWrapping = TextWrapping.Wrap, FontFamily = _text.FontFamily, FontSize = _text.FontSize,
            FontWeight = _text.FontWeight, FontStyle = _text.FontStyle, LineHeight = _text.LineHeight, Padding = _text.Padding
        };
        probe.Measure(new Size(_text.ActualWidth, double.PositiveInfinity));
        return probe.DesiredSize.Height > CollapsedHeight() + 0.5;
    }
}
