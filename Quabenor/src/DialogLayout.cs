using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The frame shared by the small dialogs built in code: a title bar that drags the window and
/// closes it with ✕, the body, and the buttons on the right below it. Colours and styles are
/// resource references, so the application theme applies once it is loaded and a missing key
/// leaves the default look.
/// </summary>
internal static class DialogLayout
{
    internal static void Frame(Window window, string title, UIElement body, params Button[] buttons)
    {
        window.Title = LocalizationService.Get(title);
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.SizeToContent = SizeToContent.Height;
        window.SetResourceReference(Control.BackgroundProperty, "BackgroundSecondary");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimary");

        var root = new DockPanel();
        var bar = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(16, 8, 8, 4) };
        bar.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove needs the left button to still be down.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            window.DragMove();
            e.Handled = true;
        };
        var close = new Button { Content = "✕", Width = 28, Height = 28 };
        close.SetResourceReference(FrameworkElement.StyleProperty, "FuseIconButton");
        close.Click += (_, _) => window.Close();
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        var heading = new TextBlock { Text = window.Title, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTitle");
        bar.Children.Add(heading);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 16) };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        DockPanel.SetDock(row, Dock.Bottom);
        root.Children.Add(row);

        if (body is FrameworkElement element) element.Margin = new Thickness(16, 8, 16, 8);
        root.Children.Add(body);
        window.Content = root;
    }

    /// <summary>
    /// The text is the untranslated label. The accent button is the window's default (Enter).
    /// </summary>
    internal static Button Button(string text, Action onClick, bool accent = false)
    {
        var button = new Button { Content = LocalizationService.Get(text), MinWidth = 90, Height = 31, Padding = new Thickness(10, 0, 10, 0), IsDefault = accent };
        button.SetResourceReference(FrameworkElement.StyleProperty, accent ? "FuseAccentButton" : "FuseButton");
        button.Click += (_, _) => onClick();
        return button;
    }

    internal static TextBlock Text(string text, bool secondary = false)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        if (secondary) block.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        return block;
    }

    internal static TextBox TextBox(string? text)
    {
        var box = new TextBox { Text = text ?? string.Empty, MinHeight = 30, Padding = new Thickness(6, 3, 6, 3), VerticalContentAlignment = VerticalAlignment.Center };
        box.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTextBox");
        return box;
    }

    internal static ComboBox ComboBox()
    {
        var combo = new ComboBox { MinHeight = 30, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        combo.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogComboBox");
        return combo;
    }

    /// <summary>
    /// Fills a combo box with (stored value, untranslated label) pairs and selects the value given,
    /// or the first entry when it is not among them.
    /// </summary>
    internal static void Fill(ComboBox combo, IEnumerable<(string Key, string Label)> choices, string? selected)
    {
        combo.ItemsSource = choices.Select(choice => new KeyValuePair<string, string>(choice.Key, LocalizationService.Get(choice.Label))).ToArray();
        combo.SelectedValue = selected;
        if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
    }

    internal static CheckBox CheckBox(string text, bool isChecked)
    {
        var check = new CheckBox { Content = LocalizationService.Get(text), IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 4) };
        check.SetResourceReference(FrameworkElement.StyleProperty, "FuseSettingsToggle");
        return check;
    }

    /// <summary>
    /// A label above its field.
    /// </summary>
    internal static StackPanel Field(string label, UIElement field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(Text(LocalizationService.Get(label), secondary: true));
        panel.Children.Add(field);
        return panel;
    }
}
