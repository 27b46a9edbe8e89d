using System.Windows;
using System.Windows.Controls;

namespace FusePlayer.Services;

internal static partial class LocalizationService
{
    /// <summary>
    /// Marks an element whose text is the user's own (a name, a path, a language's own label):
    /// ApplyToElement leaves it and what it contains as it is. The property stands in its own
    /// class so that using the text methods never loads WPF.
    /// </summary>
    private static class UserText
    {
        public static readonly DependencyProperty PreserveProperty =
            DependencyProperty.RegisterAttached("PreserveUserText", typeof(bool),
                typeof(UserText), new PropertyMetadata(false));
    }

    public static void SetPreserveUserText(DependencyObject element, bool preserve)
        => element.SetValue(UserText.PreserveProperty, preserve);

    public static bool GetPreserveUserText(DependencyObject element)
        => (bool)element.GetValue(UserText.PreserveProperty);

    public static void ApplyToWindow(Window window)
    {
        if (window.Title is { Length: > 0 } title) window.Title = Get(title);
        ApplyToElement(window);
    }

    /// <summary>
    /// Replaces the interface text of the element and of its logical children by the text for the
    /// current language: text blocks, string contents and headers, string tooltips. Typed input
    /// (text boxes) and elements marked with SetPreserveUserText are left alone.
    /// </summary>
    public static void ApplyToElement(DependencyObject element)
    {
        if (GetPreserveUserText(element) || element is TextBox or PasswordBox) return;
        switch (element)
        {
            case TextBlock block when block.Inlines.Count <= 1 && block.Text.Length > 0:
                block.Text = Get(block.Text);
                break;
            case HeaderedContentControl { Header: string header } headered:
                headered.Header = Get(header);
                break;
            case HeaderedItemsControl { Header: string header } headeredItems:
                headeredItems.Header = Get(header);
                break;
        }
        if (element is ContentControl { Content: string content } control)
            control.Content = Get(content);
        if (element is FrameworkElement { ToolTip: string toolTip } framework)
            framework.ToolTip = Get(toolTip);
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToArray())
            ApplyToElement(child);
    }
}
