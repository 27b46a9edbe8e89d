/*
 * Builds the WPF panel that lists pending file renames so the user can check them before
 * confirming. Create turns each accepted row into an Item record, which derives file names and
 * target folders from the current and final paths. It then stacks a destination summary, a
 * read-only grid of the renames, and an expander holding the full paths of the selected row. The
 * grid's SelectionChanged handler is the only thing that fills the two path boxes. It is attached
 * before the first row is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

internal static class RenameConfirmationDetails
{
    internal static FrameworkElement Create(IReadOnlyList<MediaRenameRow> accepted)
    {
        var items = accepted.Select(row => new Item(row.CurrentPath, row.ProposedPath)).ToArray();
        var panel = new StackPanel();
        // Folders are compared without regard to case, so targets in C:\Music and c:\music count
        // as one destination folder.
        var targetFolders = items.Select(item => item.Folder).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var destination = ReadOnlyValue("Destination");
        // A single folder is shown as its path, and anything else as a count. An empty list
        // therefore shows a count of 0.
        destination.Text = targetFolders.Length == 1 ? targetFolders[0] : LocalizationService.Format("{0} dossiers de destination", targetFolders.Length);
        panel.Children.Add(ValueRow("Destination", destination));
        // Height allows 40 for the header plus 34 per row, capped at 278. For example, 3 rows give
        // 142, and 7 or more rows hit the cap and scroll. An empty list gives 40, which MinHeight
        // raises to 74.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            EnableRowVirtualization = true,
            EnableColumnVirtualization = true,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            Height = Math.Min(278, 40 + items.Length * 34),
            MinHeight = 74,
            RowHeight = 34,
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 8),
            ItemsSource = items,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader
        };
        grid.SetResourceReference(FrameworkElement.StyleProperty, "FuseStatisticsDataGrid");
        // FindResource throws if FuseStatisticsCell is not defined, so Create fails without that
        // base style.
        var cellStyle = new Style(typeof(DataGridCell), (Style)Application.Current.FindResource("FuseStatisticsCell"));
        // The setter holds a DynamicResourceExtension rather than a brush, so cell borders follow
        // later changes to that resource.
        cellStyle.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("BorderDefaultShade003")));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        grid.CellStyle = cellStyle;
        AutomationProperties.SetName(grid, L("Renommages à confirmer : avant, résultat et destination"));
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(grid, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        // Each column displays a short value but uses the full path for its tooltip and its
        // clipboard content.
        AddColumn(grid, "Avant", nameof(Item.Before), nameof(Item.CurrentPath), 1.0, 160);
        AddColumn(grid, "Résultat", nameof(Item.After), nameof(Item.FinalPath), 1.2, 180);
        AddColumn(grid, "Destination", nameof(Item.Destination), nameof(Item.Folder), 1.0, 150);
        panel.Children.Add(grid);
        var source = ReadOnlyValue("Chemin actuel");
        var target = ReadOnlyValue("Chemin final");
        var selectedPath = new StackPanel();
        selectedPath.Children.Add(ValueRow("Chemin actuel", source));
        selectedPath.Children.Add(ValueRow("Chemin final", target));
        var technicalPath = new Expander { Header = L("Chemins complets du fichier sélectionné"), Content = selectedPath };
        technicalPath.SetResourceReference(FrameworkElement.StyleProperty, "FuseExpander");
        panel.Children.Add(technicalPath);
        grid.SelectionChanged += (_, _) =>
        {
            // SelectedItem is null when nothing is selected, and both boxes are then cleared.
            var item = grid.SelectedItem as Item;
            source.Text = item?.CurrentPath ?? string.Empty;
            target.Text = item?.FinalPath ?? string.Empty;
        };
        // This assignment raises SelectionChanged through the handler above, which fills the path
        // boxes. An empty list leaves them blank.
        if (items.Length > 0) grid.SelectedIndex = 0;
        return panel;
    }

    /// <summary>
    /// value names the displayed property, while fullValue names the property used for the tooltip
    /// and for clipboard copies. weight is a star share of the free width, and minWidth is the
    /// floor for that column.
    /// </summary>
    private static void AddColumn(DataGrid grid, string caption, string value, string fullValue, double weight, double minWidth)
    {
        var text = new Style(typeof(TextBlock));
        text.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        text.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        text.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        text.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(fullValue)));
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = L(caption),
            Binding = new Binding(value),
            ElementStyle = text,
            ClipboardContentBinding = new Binding(fullValue),
            Width = new DataGridLength(weight, DataGridLengthUnitType.Star),
            MinWidth = minWidth
        });
    }

    /// <summary>
    /// The caption is only the automation name here. The visible label comes from ValueRow.
    /// </summary>
    private static TextBox ReadOnlyValue(string caption)
    {
        var value = new TextBox
        {
            IsReadOnly = true,
            Height = 30,
            MinWidth = 0,
            FontSize = 12,
            Padding = new Thickness(6, 3, 6, 3),
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        value.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTextBox");
        AutomationProperties.SetName(value, L(caption));
        return value;
    }

    /// <summary>
    /// The label column sizes to its content but is at least labelWidth wide, and the value takes
    /// the rest. Target lets the label's access key move focus to the box.
    /// </summary>
    internal static FrameworkElement ValueRow(string caption, TextBox value, double labelWidth = 112)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new Label
        {
            Content = L(caption),
            Target = value,
            MinWidth = labelWidth,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0, 0, 12, 0),
            FontSize = 12
        };
        label.SetResourceReference(Control.ForegroundProperty, "TextSecondary");
        var frame = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(12, 0, 0, 0),
            Child = value
        };
        // The left border on the frame draws a divider between the label and the value.
        frame.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultShade003");
        Grid.SetColumn(frame, 1);
        row.Children.Add(label);
        row.Children.Add(frame);
        return row;
    }

    /// <summary>
    /// Looks up the localized form of a source string through LocalizationService.
    /// </summary>
    private static string L(string text) => LocalizationService.Get(text);
    /// <summary>
    /// Holds one rename, and the grid columns bind to its derived properties by name.
    /// </summary>
    private sealed record Item(string CurrentPath, string FinalPath)
    {
        public string Before => Path.GetFileName(CurrentPath);
        public string After => Path.GetFileName(FinalPath);
        /// <summary>
        /// GetDirectionName gives null for a root such as C:\, and the whole final path is then
        /// used as the folder.
        /// </summary>
        public string Folder => Path.GetDirectoryName(FinalPath) ?? FinalPath;
        /// <summary>
        /// The comparison ignores case, matching how target folders are counted above.
        /// </summary>
        public bool SameFolder => string.Equals(Path.GetDirectoryName(CurrentPath), Folder, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Renames that stay in their folder show a localized marker instead of repeating the path.
        /// </summary>
        public string Destination => SameFolder ? RenameConfirmationDetails.L("Dossier inchangé") : Folder;
    }
}
