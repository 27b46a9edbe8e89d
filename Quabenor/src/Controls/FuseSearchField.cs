/*
 * Attached properties that let a TextBox be styled as a search field, a Clear command any TextBox
 * can handle, and a converter that turns the text into a flag for the clear-button trigger. The
 * static constructor registers the command binding at class level for TextBox, so it takes effect
 * once any member of FuseSearchField is first touched, for example when markup refers to
 * ClearCommand or one of the properties.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace FusePlayer.Controls;

/// <summary>Attached behavior for search boxes with an integrated clear command.</summary>
public static class FuseSearchField
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder",
        typeof(string),
        typeof(FuseSearchField),
        new FrameworkPropertyMetadata(string.Empty));
    public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.RegisterAttached(
        "ShowClearButton",
        typeof(bool),
        typeof(FuseSearchField),
        new FrameworkPropertyMetadata(true));
    /// <summary>
    /// Negative or non-finite widths fail validation; 38 applies when nothing is set.
    /// </summary>
    public static readonly DependencyProperty TrailingWidthProperty = DependencyProperty.RegisterAttached(
        "TrailingWidth",
        typeof(double),
        typeof(FuseSearchField),
        new FrameworkPropertyMetadata(38d),
        static value => value is double width && double.IsFinite(width) && width >= 0);
    public static RoutedUICommand ClearCommand { get; } = new(
        "Clear search",
        nameof(ClearCommand),
        typeof(FuseSearchField));

    public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

    public static bool GetShowClearButton(DependencyObject element) => (bool)element.GetValue(ShowClearButtonProperty);
    public static void SetShowClearButton(DependencyObject element, bool value) => element.SetValue(ShowClearButtonProperty, value);

    public static double GetTrailingWidth(DependencyObject element) => (double)element.GetValue(TrailingWidthProperty);
    public static void SetTrailingWidth(DependencyObject element, double value) => element.SetValue(TrailingWidthProperty, value);

    static FuseSearchField()
    {
        // Bound to the TextBox type rather than to instances, so every text box answers the
        // command without extra markup.
        CommandManager.RegisterClassCommandBinding(
            typeof(TextBox),
            new CommandBinding(
                ClearCommand,
                (sender, args) =>
                {
                    // Read-only or disabled boxes ignore the command even if it reaches them.
                    if (sender is not TextBox textBox || textBox.IsReadOnly || !textBox.IsEnabled)
                    {
                        return;
                    }

                    textBox.Clear();
                    // Focus returns to the emptied box so typing can resume at once.
                    textBox.Focus();
                    args.Handled = true;
                },
                (sender, args) =>
                {
                    // Enabled only for an editable box holding at least one character; marking it
                    // handled stops the query travelling further.
                    args.CanExecute = sender is TextBox { IsReadOnly: false, IsEnabled: true, Text.Length: > 0 };
                    args.Handled = true;
                }));
    }
}

/// <summary>Converts a search string to Boolean presence for the clear-button trigger.</summary>
public sealed class SearchHasTextConverter : IValueConverter
{
    /// <summary>
    /// Null, empty and whitespace-only text all give false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string text && !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// One-way only; a two-way binding writes nothing back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
