using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Controls;

/// <summary>
/// Creates its content from an <see cref="IDeferredContentSource"/> data context
/// only once the control is loaded, and recreates it when the data context changes.
/// </summary>
public sealed class DeferredContentControl : ContentControl
{
    public DeferredContentControl()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Top;
        // Loaded can fire again after an unload; the existing content is then kept, because
        // Realize only builds when Content is null.
        Loaded += (_, _) => Realize();
        DataContextChanged += (_, _) =>
        {
            // Drop the old content before building content for the new data context.
            Content = null;
            // While unloaded, creation waits for Loaded.
            if (IsLoaded)
                Realize();
        };
    }

    private void Realize()
    {
        // A data context that is not a content source leaves the control empty.
        if (Content is null && DataContext is IDeferredContentSource source)
            Content = source.CreateContent();
    }
}
