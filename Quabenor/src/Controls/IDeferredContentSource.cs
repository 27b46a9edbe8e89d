using System.Windows;

namespace FusePlayer.Controls;

/// <summary>
/// A data context that builds its visual content only when a DeferredContentControl asks.
/// </summary>
public interface IDeferredContentSource
{
    FrameworkElement CreateContent();
}
