using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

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
        Translate(window, Window.TitleProperty);
        ApplyToElement(window);
    }

    /// <summary>
    /// Replaces the interface text of the element and of its logical children by the text for the
    /// current language: text blocks, string contents and headers, string tooltips, the titles and
    /// descriptions of setting groups and rows. Typed input
    /// (text boxes), bound values and elements marked with SetPreserveUserText are left alone; a
    /// text without a translation is not touched.
    /// </summary>
    public static void ApplyToElement(DependencyObject element)
    {
        if (GetPreserveUserText(element) || element is TextBox or PasswordBox) return;
        if (element is TextBlock { Inlines.Count: <= 1 } block)
            Translate(block, TextBlock.TextProperty);
        if (element is ContentControl)
            Translate(element, ContentControl.ContentProperty);
        if (element is HeaderedContentControl)
            Translate(element, HeaderedContentControl.HeaderProperty);
        if (element is HeaderedItemsControl)
            Translate(element, HeaderedItemsControl.HeaderProperty);
        if (element is FrameworkElement)
            Translate(element, FrameworkElement.ToolTipProperty);
        if (element is Controls.SettingGroup)
        {
            Translate(element, Controls.SettingGroup.TitleProperty);
            Translate(element, Controls.SettingGroup.DescriptionProperty);
        }
        if (element is Controls.SettingItem)
        {
            Translate(element, Controls.SettingItem.TitleProperty);
            Translate(element, Controls.SettingItem.DescriptionProperty);
        }
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToArray())
            ApplyToElement(child);
    }

    private static void Translate(DependencyObject element, DependencyProperty property)
    {
        if (element.GetValue(property) is not string { Length: > 0 } text ||
            BindingOperations.IsDataBound(element, property))
            return;
        var translated = Get(text);
        if (!string.Equals(translated, text, StringComparison.Ordinal))
            element.SetValue(property, translated);
    }
}
