/*
 * Builds the confirmation content for a series organization plan: a line counting local seasons,
 * episodes and specials, followed by a read-only table with one row per source folder and season.
 * Entries are grouped by directory and then by season. EpisodeRange collapses consecutive episode
 * numbers into dashed ranges. AddColumn makes each cell show a short value, while its tooltip and
 * clipboard copy use the full value. A plan with no entries yields an empty panel.
 */
#pragma warning disable CA1416
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

internal static class SeriesOrganizationConfirmationDetails
{
    internal static FrameworkElement Create(SeriesOrganizationPlan plan)
    {
        var panel = new StackPanel();
        // Entries with Season above zero count as regular episodes. Every other entry is counted
        // as a special by the subtraction below.
        var seasonEntries = plan.Entries.Where(entry => entry.Season > 0).ToArray();
        // Distinct season numbers: entries in seasons 1, 1 and 2 give 2 local seasons and 3 local
        // episodes.
        var localSeasonCount = seasonEntries.Select(entry => entry.Season).Distinct().Count();
        var localEpisodeCount = seasonEntries.Length;
        var specialCount = plan.Entries.Length - localEpisodeCount;
        var summaryItems = new List<string>();
        if (localEpisodeCount > 0)
        {
            summaryItems.Add(localSeasonCount == 1
                ? L("1 saison locale")
                : LocalizationService.Format("{0} saisons locales", localSeasonCount));
            summaryItems.Add(localEpisodeCount == 1
                ? L("1 épisode local")
                : LocalizationService.Format("{0} épisodes locaux", localEpisodeCount));
        }
        if (specialCount > 0)
            summaryItems.Add(specialCount == 1
                ? L("1 spécial local")
                : LocalizationService.Format("{0} spéciaux locaux", specialCount));
        var summary = new TextBlock
        {
            Text = string.Join(" · ", summaryItems),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        summary.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        // The summary is only non-empty when the plan has at least one entry, so an empty plan
        // adds no blank line.
        if (summaryItems.Count > 0)
            panel.Children.Add(summary);
        // When GetDirectoryName returns null, for example for a root path, the entry's own path
        // becomes the key. Folders match case-insensitively and are sorted with the natural
        // comparer. Within a folder, grouping by both season number and name gives one row per
        // folder and season pair, ordered by season number.
        var rows = plan.Entries
            .GroupBy(entry => Path.GetDirectoryName(entry.Path) ?? entry.Path, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, NaturalTextComparer.Instance)
            .SelectMany(folder => folder
                .GroupBy(entry => (entry.Season, entry.SeasonName))
                .OrderBy(group => group.Key.Season)
                .Select(group => new Row(
                    folder.Key,
                    FolderLabel(folder.Key),
                    group.Key.SeasonName + " · " +
                        EpisodeRange(group.Select(entry => entry.Episode)))))
            .ToArray();
        // Rows exist only when entries do, so the table is skipped for an empty plan.
        if (rows.Length == 0) return panel;
        var table = new DataGrid
        {
            ItemsSource = rows,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            CanUserResizeColumns = false,
            CanUserResizeRows = false,
            EnableRowVirtualization = true,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            MinRowHeight = 36,
            MaxHeight = 280,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            Margin = new Thickness(0, 0, 0, 4)
        };
        table.SetResourceReference(FrameworkElement.StyleProperty, "FuseStatisticsDataGrid");
        // The style derives from the FuseStatisticsCell resource, which FindResource requires to
        // exist. Right and bottom cell borders stand in for grid lines, since GridLinesVisibility
        // is None.
        var cellStyle = new Style(typeof(DataGridCell), (Style)Application.Current.FindResource("FuseStatisticsCell"));
        cellStyle.Setters.Add(new Setter(
            Control.BorderBrushProperty,
            new DynamicResourceExtension("BorderDefaultShade003")));
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        table.CellStyle = cellStyle;
        AutomationProperties.SetName(
            table,
            L("Correspondance des dossiers et des épisodes"));
        // Recycling virtualization with item scrolling keeps long plans responsive inside the 280
        // px cap. With horizontal scrolling disabled, the star columns wrap text instead of
        // overflowing.
        VirtualizingPanel.SetVirtualizationMode(table, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(table, true);
        ScrollViewer.SetVerticalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Disabled);
        // Header strings are localization keys, translated in AddColumn. Both bound names must
        // match the properties of Row.
        AddColumn(table, "Dossier Windows", "FolderLabel", "FolderPath", 1, false);
        // The header mentions TMDB only when the plan's options carry a reference.
        AddColumn(table, plan.Options.Reference is null
            ? "Dans Quabenor"
            : "Dans Quabenor (TMDB)", "Result", "Result", 1.8, true);
        panel.Children.Add(table);
        return panel;
    }
    private static string FolderLabel(string path)
    {
        var name = Path.GetFileName(path);
        // GetFileName is empty for a root such as "C:\" or a path ending in a separator, so the
        // whole path is shown instead.
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }
    private static string EpisodeRange(IEnumerable<int> values)
    {
        // Formats the label in the current culture; a null conversion becomes an empty string.
        static string Number(int value) => Convert.ToString(
            EpisodeTitleResolver.NumberLabel(value),
            System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        // Numbers are deduplicated and sorted: 1, 2, 3, 5, 7, 8 becomes "1–3, 5, 7–8".
        var numbers = values.Distinct().Order().ToArray();
        if (numbers.Length == 1)
            return LocalizationService.Format("Épisode {0}",
                EpisodeTitleResolver.NumberLabel(numbers[0]));
        var ranges = new List<string>();
        for (var start = 0; start < numbers.Length; start++)
        {
            var end = start;
            while (end + 1 < numbers.Length && numbers[end + 1] - numbers[end] == 1) end++;
            ranges.Add(end == start
                ? Number(numbers[start])
                : Number(numbers[start]) + "–" + Number(numbers[end]));
            // Jumps to the end of the run; the loop's increment then starts the next run.
            start = end;
        }
        return LocalizationService.Format("Épisodes {0}", string.Join(", ", ranges));
    }
    private static void AddColumn(
        DataGrid table,
        string header,
        string value,
        string fullValue,
        double weight,
        bool bold)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        // The tooltip binds the full value, such as the complete folder path behind a cell showing
        // only the folder name.
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(fullValue)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        if (bold)
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        table.Columns.Add(new DataGridTextColumn
        {
            Header = L(header),
            Binding = new System.Windows.Data.Binding(value),
            ClipboardContentBinding = new System.Windows.Data.Binding(fullValue),
            ElementStyle = style,
            Width = new DataGridLength(weight, DataGridLengthUnitType.Star)
        });
    }
    private static string L(string key) => LocalizationService.Get(key);
    /// <summary>
    /// Columns bind to these property names as strings, so renaming one breaks its binding without
    /// a compile error.
    /// </summary>
    private sealed record Row(string FolderPath, string FolderLabel, string Result);
}
