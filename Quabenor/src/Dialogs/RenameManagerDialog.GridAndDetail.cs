/*
 * Builds the dialog's file grid and detail pane and keeps the detail pane in step with the
 * selected preview line. ShowInitialRows turns the current candidates into rows. ShowRows expands
 * each row into preview lines, binds them to the grid and restores the selection by source path.
 * UpdateDetail then fills the before and destination boxes from that line. Option changes go
 * through Changed, which can swap the pattern between file and folder modes and rebuild the rows.
 * The common destination set through ChooseCommonDestination takes effect only outside folder
 * mode.
 */
using FusePlayer.Services;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextWrapping = System.Windows.TextWrapping;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// Lays out "before" on the left, a vertical separator and "destination" on the right, then
    /// stacks the status line, override caption and box, and the common destination section beneath
    /// them in the returned panel.
    /// </summary>
    private FrameworkElement BuildDetail()
    {
        var root = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        // The two star columns share the width equally, and the auto-width middle column holds
        // only the one-pixel separator.
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        var before = new WpfStackPanel { Margin = new Thickness(0, 0, 10, 0) };
        var after = new WpfStackPanel { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(after, 2);
        // A left border alone draws a vertical line, and the top and bottom margins keep it
        // shorter than the panels.
        var separator = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Margin = new Thickness(0, 4, 0, 6) };
        separator.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultShade003");
        Grid.SetColumn(separator, 1);
        root.Children.Add(separator);
        // The before panel gets no column assignment, so it stays in column 0.
        root.Children.Add(before);
        root.Children.Add(after);

        // All five boxes share one compact style. Each one except the override box gets a tooltip
        // bound to its own Text, so a clipped path can still be read in full.
        foreach (var box in new[] { _sourcePath, _targetPath, _sourceName, _targetName, _override })
        {
            box.SetResourceReference(StyleProperty, "SecondaryDialogTextBox");
            box.Height = 28;
            box.FontSize = 12;
            box.Padding = new Thickness(6, 3, 6, 3);
            box.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            box.MinWidth = 0;
            if (!ReferenceEquals(box, _override))
                box.SetBinding(ToolTipProperty, new Binding("Text") { Source = box });
        }
        // The chained assignment makes the four display boxes read-only, leaving only the override
        // box editable.
        _sourceName.IsReadOnly = _sourcePath.IsReadOnly
            = _targetName.IsReadOnly = _targetPath.IsReadOnly = true;

        var beforeTitle = Label("Avant", 13);
        var afterTitle = Label("Destination", 13);
        beforeTitle.FontWeight = afterTitle.FontWeight = FontWeights.SemiBold;
        afterTitle.SetResourceReference(TextBlock.ForegroundProperty, "IconAccentBrush");
        before.Children.Add(beforeTitle);
        after.Children.Add(afterTitle);
        before.Children.Add(RenameConfirmationDetails.ValueRow("Nom", _sourceName, 58));
        before.Children.Add(RenameConfirmationDetails.ValueRow("Dossier", _sourcePath, 58));
        after.Children.Add(RenameConfirmationDetails.ValueRow("Nom", _targetName, 58));
        after.Children.Add(RenameConfirmationDetails.ValueRow("Dossier", _targetPath, 58));
        AutomationProperties.SetName(_sourceName, L("Nom actuel"));
        AutomationProperties.SetName(_targetName, L("Nom proposé"));
        AutomationProperties.SetName(_sourcePath, L("Dossier actuel"));
        AutomationProperties.SetName(_targetPath, L("Dossier de destination"));
        _detailStatus.Margin = new Thickness(0, 3, 0, 5);
        // A polite live setting lets screen readers announce status changes without interrupting
        // what they are reading.
        AutomationProperties.SetLiveSetting(_detailStatus, AutomationLiveSetting.Polite);
        _overrideCaption.Margin = new Thickness(0, 0, 0, 3);
        _overrideCaption.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        // This is only the starting tooltip; UpdateDetail replaces it depending on whether a
        // common destination applies.
        _override.ToolTip = L("Laissez ce champ vide pour utiliser le résultat du modèle.");

        var outer = new System.Windows.Controls.StackPanel
        {
            Children = { root, _detailStatus, _overrideCaption, _override }
        };
        var destinationActions = Wrap();
        destinationActions.Margin = new Thickness(0, 6, 0, 0);
        destinationActions.Children.Add(_chooseCommonDestination);
        destinationActions.Children.Add(_clearCommonDestination);
        _commonDestinationSection.Children.Add(destinationActions);
        _chooseCommonDestination.ToolTip = L("Choisir un seul dossier de destination pour tous les fichiers inclus.");
        _commonDestinationPath.SetResourceReference(StyleProperty, "SecondaryDialogTextBox");
        _commonDestinationPath.IsReadOnly = true;
        _commonDestinationPath.Height = 30;
        _commonDestinationPath.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _commonDestinationPath.Margin = new Thickness(0, 5, 0, 4);
        AutomationProperties.SetName(_commonDestinationPath, L("Dossier commun"));
        _commonDestinationSection.Children.Add(_commonDestinationPath);
        var commonDestinationHint = Label("Tous les fichiers inclus iront dans ce dossier, sans sous-dossier. "
            + "La numérotation, si elle est active, continue sur tout le lot.", 12);
        commonDestinationHint.Margin = new Thickness(0, 4, 0, 5);
        _commonDestinationSection.Children.Add(commonDestinationHint);
        // Binding the hint's Visibility to the path box means the hint shows and hides with that
        // box, with no separate code.
        commonDestinationHint.SetBinding(VisibilityProperty,
            new Binding("Visibility") { Source = _commonDestinationPath });
        outer.Children.Add(_commonDestinationSection);
        return outer;
    }

    /// <summary>
    /// In folder mode this yields null even when a value is stored, so the stored choice survives
    /// switching modes and returns afterwards.
    /// </summary>
    private string? EffectiveCommonDestination =>
        !On("folders") ? _commonDestination : null;

    /// <summary>
    /// Does nothing while initializing or in folder mode. The dialog opens on the first existing
    /// folder among the effective destination, the selected line's source folder and the last
    /// chosen folder. For example, with no destination set and a selected source C:\a\b.mkv, it
    /// opens in C:\a if that folder exists.
    /// </summary>
    private void ChooseCommonDestination()
    {
        if (_initializing || On("folders"))
        {
            return;
        }
        var selectedSource
            = (_grid.SelectedItem as PreviewLine)?.SourcePath is string selected
                ? Path.GetDirectoryName(selected)
                : null;
        var initial = new[] { EffectiveCommonDestination, selectedSource, _lastCommonDestination }
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
        var dialog = new OpenFolderDialog { Title = L("Choisir le dossier commun") };
        if (initial is not null)
        {
            dialog.InitialDirectory = initial;
        }
        // The result is a nullable bool, and only true applies the folder, so cancelling leaves
        // the destination unchanged.
        if (SecondaryWindowService.ShowDialog(dialog, this) == true)
        {
            SetCommonDestination(dialog.FolderName);
        }
    }

    /// <summary>
    /// Clearing with null keeps _lastCommonDestination, so the next chooser still opens on the
    /// previous folder. The dependent controls and the detail pane are refreshed before the preview
    /// is invalidated.
    /// </summary>
    private void SetCommonDestination(string? path)
    {
        _commonDestination = path;
        if (path is not null)
        {
            _lastCommonDestination = path;
        }
        UpdateDependencies();
        UpdateDetail();
        InvalidatePreview();
    }

    /// <summary>
    /// Sets up a read-only, single-row-selection grid with sorting and reordering disabled and
    /// recycled virtualization. The columns are Include, sequence, season (hidden at first),
    /// Before, After and Result, in that order.
    /// </summary>
    private void ConfigureGrid()
    {
        _grid.SetResourceReference(StyleProperty, "FuseStatisticsDataGrid");
        AutomationProperties.SetName(_grid, L("Fichiers à renommer et aperçu du résultat"));
        _grid.AutoGenerateColumns = false;
        _grid.IsReadOnly = true;
        _grid.FontSize = 12;
        _grid.MinHeight = 110;
        _grid.CanUserAddRows = _grid.CanUserDeleteRows
            = _grid.CanUserSortColumns = _grid.CanUserReorderColumns = false;
        _grid.EnableRowVirtualization = _grid.EnableColumnVirtualization = true;
        _grid.SelectionMode = DataGridSelectionMode.Single;
        _grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
        _grid.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
        VirtualizingPanel.SetVirtualizationMode(_grid, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(_grid, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(_grid, ScrollBarVisibility.Auto);

        var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
        toggle.SetResourceReference(StyleProperty, "FuseSettingsToggle");
        // The binding is OneWay, so the checkbox shows Included but never writes it back through
        // the binding.
        toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Included") { Mode = BindingMode.OneWay });
        // The toggle is disabled for lines whose CanInclude is false.
        toggle.SetBinding(IsEnabledProperty, new Binding("CanInclude"));
        // Screen readers hear the localized format filled with the line's Before text, for example
        // "Inclure : <name>".
        toggle.SetBinding(AutomationProperties.NameProperty, new Binding("Before") { StringFormat = L("Inclure : {0}") });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = L("Inclure"),
            Width = 80,
            CellTemplate = new DataTemplate { VisualTree = toggle }
        });
        Column("N°", "Sequence", 44);
        // The column reference is kept so the season column can be made visible later.
        _seasonColumn = Column("Saison", "Season", 62);
        _seasonColumn.Visibility = Visibility.Collapsed;

        // The Before cell stacks the name over a smaller secondary Kind line, and its tooltip
        // shows the full source path.
        var source = new FrameworkElementFactory(typeof(StackPanel));
        source.SetBinding(ToolTipProperty, new Binding("SourcePath"));
        var sourceText = new FrameworkElementFactory(typeof(TextBlock));
        sourceText.SetBinding(TextBlock.TextProperty, new Binding("Before"));
        sourceText.SetValue(TextBlock.TextWrappingProperty, WpfTextWrapping.Wrap);
        source.AppendChild(sourceText);
        var kind = new FrameworkElementFactory(typeof(TextBlock));
        kind.SetBinding(TextBlock.TextProperty, new Binding("Kind"));
        kind.SetValue(TextBlock.FontSizeProperty, 11d);
        kind.SetValue(MarginProperty, new Thickness(0, 3, 0, 0));
        kind.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        source.AppendChild(kind);
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = L("Avant"),
            MinWidth = 110,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = new DataTemplate { VisualTree = source }
        });
        // With a star weight of 1.3 against Before's 1, After gets 30% more of the shared width.
        // It wraps, and its tooltip shows TargetPath.
        Column("Après", "After", 1.3, "TargetPath", star: true, wrap: true);
        // Result is a fixed 150 pixels wide and wraps, and the status flag colours its text with
        // Warning when HasError is true.
        Column("Résultat", "Status", 150, "Status", wrap: true, status: true);
    }

    /// <summary>
    /// Builds a TextBlock style that uses an ellipsis unless the text wraps. The width is read as a
    /// star weight when star is set and as pixels otherwise, and star columns get a 90-pixel
    /// minimum. The column is appended to the grid and also returned.
    /// </summary>
    private DataGridTextColumn Column(string header, string property, double width, string? tooltip = null, bool star = false, bool wrap = false, bool accent = false, bool status = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,
            wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis));
        if (wrap)
        {
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, WpfTextWrapping.Wrap));
        }
        if (tooltip is not null)
        {
            style.Setters.Add(new Setter(ToolTipProperty, new Binding(tooltip)));
        }
        if (accent)
        {
            // A DynamicResourceExtension is used as the setter value so that a theme change
            // recolours existing cells.
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("IconAccentBrush")));
        }
        if (status)
        {
            DataTrigger trigger = new()
            {
                Binding = new Binding("HasError"),
                Value = true
            };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Warning")));
            style.Triggers.Add(trigger);
        }
        var column = new DataGridTextColumn
        {
            Header = L(header),
            Binding = new Binding(property),
            Width = new DataGridLength(width, star ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel),
            MinWidth = star ? 90 : 0,
            ElementStyle = style
        };
        _grid.Columns.Add(column);
        return column;
    }

    /// <summary>
    /// Destination values appear only while _validPreview is true; otherwise dashes stand in during
    /// a refresh. _updatingDetail marks these writes as programmatic, and the finally block clears
    /// it even if a step throws. UpdateLiveResult runs only after the flag is cleared.
    /// </summary>
    private void UpdateDetail()
    {
        var line = _grid.SelectedItem as PreviewLine;
        var selectedPath = line?.SourcePath;
        _updatingDetail = true;
        try
        {
            var targetPath = _validPreview ? line?.TargetPath : null;
            _sourceName.Text = line?.Before ?? "—";
            // GetDirectoryName can return null, for example for a root path, in which case the
            // whole path is shown.
            _sourcePath.Text = !string.IsNullOrWhiteSpace(selectedPath)
                ? Path.GetDirectoryName(selectedPath) ?? selectedPath
                : "—";
            _targetName.Text = string.IsNullOrWhiteSpace(targetPath) ? "—" : Path.GetFileName(targetPath);
            _targetPath.Text = !string.IsNullOrWhiteSpace(targetPath)
                ? Path.GetDirectoryName(targetPath) ?? targetPath
                : "—";
            // The displayed folder texts are compared ignoring case. An empty target makes this
            // false, so two dashes never count as "unchanged".
            var staysInPlace = !string.IsNullOrWhiteSpace(targetPath)
                && string.Equals(_sourcePath.Text, _targetPath.Text, StringComparison.OrdinalIgnoreCase);
            // The status is empty when no line is selected and shows a refresh message while the
            // preview is invalid. Otherwise it shows the line's status, plus a note when the
            // folder is unchanged.
            _detailStatus.Text = line is null ? ""
                : !_validPreview ? L("Aperçu du résultat — actualisation…")
                : line.Status + (staysInPlace ? " · " + L("Dossier inchangé") : "");
            // The caption offers only a name, not a path, when "keep" is on or a common
            // destination applies.
            _overrideCaption.Text = L(On("keep") || EffectiveCommonDestination is not null
                ? "Nom personnalisé (facultatif)"
                : "Nom ou chemin personnalisé (facultatif)");
            _override.ToolTip = L(EffectiveCommonDestination is not null
                ? "Le nom personnalisé est conservé, mais le dossier commun remplace les chemins individuels."
                : "Laissez ce champ vide pour utiliser le résultat du modèle.");
            AutomationProperties.SetName(_override, _overrideCaption.Text);
            // The override can be edited only for included lines that are operations.
            _override.IsEnabled = line is not null && line.IsOperation && line.Included;
            // The override text is reloaded only when the selected source path changes, so
            // refreshing the same line does not overwrite text being typed. An unknown path loads
            // an empty string.
            if (_detailPath != selectedPath)
            {
                _detailPath = selectedPath;
                _override.Text = selectedPath is not null && _overrides.TryGetValue(selectedPath, out var value) ? value : "";
            }
        }
        finally
        {
            _updatingDetail = false;
        }
        UpdateLiveResult();
    }

    /// <summary>
    /// Remembers the selected source path before replacing ItemsSource and records associated
    /// sources by their current path. Each row yields its own line followed by one line per folder
    /// member, so a row with two members gives three lines. The selection is restored by path
    /// ignoring case, or falls back to the first line, which is null when the list is empty.
    /// </summary>
    private void ShowRows(IEnumerable<MediaRenameRow> rows)
    {
        var selected = (_grid.SelectedItem as PreviewLine)?.SourcePath;
        // Materialized once because the rows are enumerated twice below.
        var materialized = rows.ToArray();
        foreach (var associated in materialized.Where(row => row.Source.IsAssociated))
        {
            _knownSeasonSidecars[associated.CurrentPath] = associated.Source;
        }
        var lines = materialized.SelectMany(row =>
            new[] { new PreviewLine(row, null) }.Concat(row.FolderMembers.Select(member => new PreviewLine(row, member))))
            .ToArray();
        var match = lines.FirstOrDefault(line => string.Equals(line.SourcePath, selected, StringComparison.OrdinalIgnoreCase));
        _grid.ItemsSource = lines;
        _grid.SelectedItem = match ?? lines.FirstOrDefault();
        // Scrolling happens only when the earlier selection was found again.
        if (match is not null)
        {
            _grid.ScrollIntoView(match);
        }
        UpdateDetail();
        RefreshSeasonSelection();
    }

    private void ShowInitialRows()
    {
        // Order is one-based from the enumeration index, and paths in _excluded start unchecked.
        var rows = CurrentSources().Select((source, index) => new MediaRenameRow
        {
            Source = source,
            Included = !_excluded.Contains(source.Path),
            Order = index + 1
        }).ToArray();
        UpdatePreferenceScope(rows.Length);
        ShowRows(rows);
    }

    /// <summary>
    /// Keeps non-associated candidates whose directory flag matches folder mode and drops duplicate
    /// paths ignoring case, keeping the first.
    /// </summary>
    private IEnumerable<MediaRenameCandidate> CurrentSources() =>
        _candidates.Where(source => !source.IsAssociated && source.IsDirectory == On("folders")).DistinctBy(source => source.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Includes or excludes the current sources plus the associated rows in _rows. When including,
    /// unavailable paths stay excluded. The set is then cleared and refilled with the unavailable
    /// paths only, which also drops exclusions for paths not visible now. When excluding, other
    /// existing exclusions are kept.
    /// </summary>
    private void SelectAll(bool included)
    {
        var visiblePaths = CurrentSources().Select(source => source.Path)
            .Concat(_rows.Where(row => row.Source.IsAssociated).Select(row => row.CurrentPath));
        foreach (var path in visiblePaths)
        {
            if (included && !_unavailable.Contains(path))
            {
                _excluded.Remove(path);
            }
            else
            {
                _excluded.Add(path);
            }
        }
        if (included)
        {
            _excluded.Clear();
            _excluded.UnionWith(_unavailable);
        }
        InvalidatePreview();
    }

    /// <summary>
    /// IsChecked is nullable, so an indeterminate or unset toggle counts as off.
    /// </summary>
    private bool On(string key) => _toggles[key].IsChecked == true;
    private string Value(string key) => _text[key].Text;
    /// <summary>
    /// NumberStyles.None accepts only digits, so "-5", " 5" or "1 000" fail. The range is
    /// inclusive, and a failure throws with the field's automation name and the range, for example
    /// "&lt;name&gt; : 0–1000000."
    /// </summary>
    private int Numeric(string key, int min = 0, int max = 1000000)
    {
        if (int.TryParse(Value(key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max)
        {
            return value;
        }
        throw new ArgumentException($"{AutomationProperties.GetName(_text[key])} : {min}–{max}.");
    }

    /// <summary>
    /// Ignored while settings are being restored. For the folder toggle, On already reports the new
    /// state, so the pattern text still belongs to the previous mode. It is saved there before the
    /// other mode's pattern is loaded, and the rows are rebuilt because CurrentSources depends on
    /// the mode. A simulation change only updates the summary, while every other key invalidates
    /// the preview. A preference save is scheduled for every key.
    /// </summary>
    private void Changed(string key)
    {
        if (_restoringSettings)
        {
            return;
        }
        if (key == "folders")
        {
            if (On("folders"))
            {
                _filePattern = Value("pattern");
                _text["pattern"].Text = _folderPattern;
            }
            else
            {
                _folderPattern = Value("pattern");
                _text["pattern"].Text = _filePattern;
            }
            ShowInitialRows();
        }
        UpdateDependencies();
        RefreshOptionIndicators();
        if (key == "simulation")
        {
            UpdateSummary();
        }
        else
        {
            InvalidatePreview();
        }
        SchedulePreferenceSave();
    }
}
