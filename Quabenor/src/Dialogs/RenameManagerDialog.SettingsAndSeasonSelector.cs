/*
 * Saves and restores the rename dialog's settings, and builds the season picker that includes or
 * leaves out episodes. CapturePreferences copies the current controls and dictionaries into a
 * MediaRenamePreferences object. LoadSettingsAsync reads the stored preferences once on a
 * background disk task, loads the presets, then writes the saved values back into the controls,
 * and finally enables the UI and refreshes the preview. BuildSeasonSelector creates a button, a
 * note and a popup of season tiles. ToggleSeasonPicker and CloseSeasonPicker open and close that
 * popup, and SelectSeasons adds or removes episode paths and their sidecar entries in _excluded.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FusePlayer.Services;
using Microsoft.Data.Sqlite;
using WpfGrid = System.Windows.Controls.Grid;
using WpfThickness = System.Windows.Thickness;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// Dictionaries are copied into new case-insensitive instances, so later edits in the dialog do
    /// not change the captured object. The one "pattern" box shows whichever template is active.
    /// With "folders" on, the box holds the folder pattern and the file pattern comes from
    /// _filePattern; with it off, the roles swap. A missing preset falls back to Custom, and a
    /// missing family to "movie".
    /// </summary>
    private MediaRenamePreferences CapturePreferences() => new()
    {
        Context = _preferenceContext,
        Text = _text.ToDictionary(pair => pair.Key, pair => pair.Value.Text),
        Toggles = _toggles.ToDictionary(pair => pair.Key, pair => pair.Value.IsChecked == true),
        TokenOverrides = new Dictionary<string, string>(_tokenTextOverrides, StringComparer.OrdinalIgnoreCase),
        NumberDigits = new Dictionary<string, int>(_templateNumberDigits, StringComparer.OrdinalIgnoreCase),
        NumberDigitText = _templateFields.Where(pair => pair.Value.Digits is not null).ToDictionary(pair => pair.Key, pair => pair.Value.Digits!.Text, StringComparer.OrdinalIgnoreCase),
        NumberPrefixes = new Dictionary<string, string>(_templateNumberPrefixes, StringComparer.OrdinalIgnoreCase),
        Order = _order.SelectedIndex,
        DeleteMode = _deleteMode.SelectedIndex,
        Preset = (_preset.SelectedItem as PresetChoice)?.Value ?? MediaRenamePreset.Custom,
        PresetId = (_preset.SelectedItem as PresetChoice)?.Id,
        Family = (_formatFamily.SelectedItem as FormatFamily)?.Key ?? "movie",
        LastCommonDestination = _lastCommonDestination,
        FilePattern = On("folders") ? _filePattern : Value("pattern"),
        FolderPattern = On("folders") ? Value("pattern") : _folderPattern
    };

    private async Task LoadSettingsAsync(MediaRenamePreset initialPreset)
    {
        // The flag is set before the first await, so a second call made during loading returns at
        // once instead of restoring twice.
        if (_settingsLoaded) return;
        _settingsLoaded = true;
        try
        {
            // The store read runs through the shared scheduler as disk work at visible priority.
            // Its result is a pair: the saved preferences, which may be null, and a flag telling
            // whether the load failed.
            var loaded = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                "rename.settings.load",
                BackgroundWorkPriority.Visible,
                BackgroundResource.Disk,
                _ => Task.FromResult(MediaRenamePreferenceStore.Load(_preferenceContext)));
            // The dialog may have closed while awaiting, so no control is touched after that. The
            // finally block below still runs but also checks _closed.
            if (_closed) return;
            // Presets are loaded before the restore so that the saved preset id can be matched
            // against the filled _preset items further down.
            await LoadPresetsAsync(initialPreset);
            if (_closed) return;
            var (saved, failed) = loaded;
            // With nothing saved, the defaults stay in place, and a notice is shown only if the
            // read failed. The finally block still enables the UI.
            if (saved is null)
            {
                if (failed) _settingsNotice = L("Mémoire des réglages indisponible — valeurs par défaut");
                return;
            }
            // The flag stays raised while saved values are written into controls, and the inner
            // finally clears it even if a step throws.
            _restoringSettings = true;
            try
            {
                _lastCommonDestination = saved.LastCommonDestination;
                // The "folders" toggle and the "pattern" text are skipped here; the pattern box is
                // filled further down from the two restored templates instead.
                foreach (var item in saved.Toggles)
                    if (item.Key != "folders" && _toggles.TryGetValue(item.Key, out var toggle)) toggle.IsChecked = item.Value;
                foreach (var item in saved.Text)
                    if (item.Key != "pattern" && _text.TryGetValue(item.Key, out var text)) text.Text = item.Value;
                foreach (var item in saved.NumberDigits)
                    _templateNumberDigits[item.Key] = item.Value;
                // The second argument is true only when the saved preferences hold no number
                // prefixes. Saved prefixes are copied in only after both templates are prepared.
                _filePattern = PrepareTemplateForEditor(saved.FilePattern, saved.NumberPrefixes.Count == 0);
                _folderPattern = PrepareTemplateForEditor(saved.FolderPattern, saved.NumberPrefixes.Count == 0);
                foreach (var item in saved.NumberPrefixes)
                    _templateNumberPrefixes[item.Key] = item.Value;
                foreach (var item in saved.NumberDigitText)
                    _restoredDigitText[item.Key] = item.Value;
                foreach (var field in _templateFields.Values)
                    if (field.Digits is not null) field.Digits.Tag = null;
                _text["pattern"].Text = On("folders") ? _folderPattern : _filePattern;
                // Clearing first means overrides set before the restore do not survive beside the
                // saved ones.
                _tokenTextOverrides.Clear();
                foreach (var item in saved.TokenOverrides) _tokenTextOverrides[item.Key] = item.Value;
                _order.SelectedIndex = saved.Order;
                _deleteMode.SelectedIndex = saved.DeleteMode;
                // If the saved family key matches no item, FirstOrDefault yields null and the
                // selection is cleared.
                _formatFamily.SelectedItem = _formatFamily.Items.OfType<FormatFamily>()
                    .FirstOrDefault(item => item.Key == saved.Family);
                _loadingPresets = true;
                try
                {
                    var presets = _preset.Items.OfType<PresetChoice>();
                    // A saved PresetId picks the item with that id. Otherwise the built-in item
                    // with a null Id and the same Value is chosen. If neither matches, the Custom
                    // entry with a null Id is used. First throws when that entry is absent, which
                    // lands in the outer catch.
                    _preset.SelectedItem = presets.FirstOrDefault(item => saved.PresetId is not null
                        ? item.Id == saved.PresetId
                        : item.Id is null && item.Value == saved.Preset)
                        ?? presets.First(item => item.Value == MediaRenamePreset.Custom && item.Id is null);
                }
                finally { _loadingPresets = false; }
                _settingsNotice = L("Réglages mémorisés");
            }
            finally
            {
                _restoringSettings = false;
            }
        }
        catch (Exception ex)
        {
            // Any failure in loading or restoring ends here: a generic notice is set and only the
            // exception type name is traced.
            _settingsNotice = L("Réglages ou modèles mémorisés indisponibles");
            UiPerformanceTrace.Event("RENAME_SETTINGS_RESTORE_FAILED", $"error={ex.GetType().Name}");
        }
        finally
        {
            // This runs after success, after an empty or failed load, and after the early returns.
            // It re-enables the controls and rebuilds dependencies, indicators, labels, rows and
            // preview, unless the dialog has closed.
            if (!_closed)
            {
                _initializing = false;
                // The chained assignment sets both controls to true, so available is always true.
                var available = _grid.IsEnabled = _preview.IsEnabled = true;
                _optionContent.IsEnabled = available;
                if (_seasonPicker is not null) _seasonPicker.IsEnabled = true;
                UpdateDependencies();
                RefreshOptionIndicators();
                RefreshFormatLabels();
                ShowInitialRows();
                InvalidatePreview();
            }
        }
    }

    /// <summary>
    /// A series source is any non-directory candidate whose media type is "episode", compared
    /// without regard to case.
    /// </summary>
    private static bool IsSeriesSource(MediaRenameCandidate source) =>
        !source.IsDirectory && string.Equals(source.MediaType, "episode", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The returned panel starts collapsed. ToggleSeasonPicker refuses to open the popup until the
    /// panel is made visible.
    /// </summary>
    private FrameworkElement BuildSeasonSelector()
    {
        _seasonSelector = new System.Windows.Controls.StackPanel
        {
            Visibility = Visibility.Collapsed,
            Margin = new WpfThickness(0, 0, 8, 0)
        };
        _seasonPicker = CompactButton("Choisir les saisons");
        _seasonPicker.MinWidth = 160;
        var pickerLabel = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        pickerLabel.Children.Add(_seasonPickerText);
        pickerLabel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "\uE70D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Margin = new WpfThickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        _seasonPicker.Content = pickerLabel;
        _seasonPicker.Click += (_, _) => ToggleSeasonPicker();
        // Hiding the picker button also closes the popup, so the popup is never left open without
        // its anchor.
        _seasonPicker.IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is bool visible && !visible) CloseSeasonPicker();
        };
        _seasonSelector.Children.Add(_seasonPicker);
        _seasonNote.FontSize = 11;
        _seasonNote.Margin = new WpfThickness(0, 4, 4, 0);
        _seasonNote.TextTrimming = TextTrimming.CharacterEllipsis;
        _seasonNote.MaxWidth = 200;
        _seasonNote.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
        _seasonSelector.Children.Add(_seasonNote);
        // The surface has a fixed width. Its grid has an auto-height header row, a scroll row that
        // takes the remaining space, and an auto-height action row.
        _seasonSurface = new System.Windows.Controls.Border { Width = 318 };
        _seasonSurface.SetResourceReference(FrameworkElement.StyleProperty, "FuseTaskHelpSurface");
        var seasonGrid = new WpfGrid();
        seasonGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        seasonGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        seasonGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        _seasonSurface.Child = seasonGrid;
        var seasonHeader = new System.Windows.Controls.DockPanel { Margin = new WpfThickness(0, 0, 0, 10) };
        var seasonTitle = Label("Choisir les saisons", 14);
        seasonTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimary");
        _seasonCount.FontSize = 11;
        _seasonCount.VerticalAlignment = VerticalAlignment.Center;
        _seasonCount.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondary");
        System.Windows.Controls.DockPanel.SetDock(_seasonCount, Dock.Right);
        seasonHeader.Children.Add(_seasonCount);
        seasonHeader.Children.Add(seasonTitle);
        seasonGrid.Children.Add(seasonHeader);
        _seasonScroll = new System.Windows.Controls.ScrollViewer
        {
            Content = _seasonTiles,
            MaxHeight = 190,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
        };
        WpfGrid.SetRow(_seasonScroll, 1);
        seasonGrid.Children.Add(_seasonScroll);
        var actions = new System.Windows.Controls.DockPanel { Margin = new WpfThickness(0, 10, 0, 0) };
        var done = CompactButton("Terminé");
        done.SetResourceReference(FrameworkElement.StyleProperty, "FuseAccentButton");
        done.Click += (_, _) => CloseSeasonPicker(true);
        System.Windows.Controls.DockPanel.SetDock(done, Dock.Right);
        actions.Children.Add(done);
        var utilityActions = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
        var all = CompactButton("Toutes");
        var none = CompactButton("Aucune");
        // Toutes and Aucune apply to every season that currently has a tile button.
        all.Click += (_, _) => SelectSeasons(_seasonButtons.Keys.ToArray(), true);
        none.Click += (_, _) => SelectSeasons(_seasonButtons.Keys.ToArray(), false);
        utilityActions.Children.Add(all);
        utilityActions.Children.Add(none);
        actions.Children.Add(utilityActions);
        WpfGrid.SetRow(actions, 2);
        seasonGrid.Children.Add(actions);
        _seasonPopup.Child = _seasonSurface;
        // Tab cycles within the popup surface, and arrow keys wrap around the season tiles.
        System.Windows.Input.KeyboardNavigation.SetTabNavigation(_seasonSurface, System.Windows.Input.KeyboardNavigationMode.Cycle);
        System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(_seasonTiles, System.Windows.Input.KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(_seasonSurface, L("Saisons incluses dans le renommage"));
        // Escape is marked handled, then the popup closes and focus returns to the picker button.
        _seasonSurface.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != System.Windows.Input.Key.Escape) return;
            args.Handled = true;
            CloseSeasonPicker(true);
        };
        // Placement is cleared only if the popup is still closed when the event arrives.
        _seasonPopup.Closed += (_, _) =>
        {
            if (_seasonPopup.IsOpen) return;
            _seasonPopup.PlacementTarget = null;
            _seasonPopup.CustomPopupPlacementCallback = null;
        };
        // On opening, focus moves to the first enabled season tile, if there is one.
        _seasonPopup.Opened += (_, _) =>
        {
            if (!_seasonPopup.IsOpen) return;
            var seasonButton = _seasonButtons.Values.FirstOrDefault(button => button.IsEnabled);
            seasonButton?.Focus();
        };
        // Moving, resizing or deactivating the window closes the popup.
        LocationChanged += (_, _) => CloseSeasonPicker();
        SizeChanged += (_, _) => CloseSeasonPicker();
        Deactivated += (_, _) => CloseSeasonPicker();
        return _seasonSelector;
    }

    private void ToggleSeasonPicker()
    {
        // A second click on the picker closes the popup and gives focus back to the button.
        if (_seasonPopup.IsOpen)
        {
            CloseSeasonPicker(true);
            return;
        }
        if (_closed || _seasonPicker is null || _seasonSurface is null || _seasonScroll is null) return;
        // The selection is refreshed before the visibility and tile-count checks.
        RefreshSeasonSelection();
        if (_seasonSelector?.Visibility != System.Windows.Visibility.Visible || _seasonButtons.Count == 0) return;
        // When the placement service declines, the popup stays closed.
        if (!StableToolTipPlacementService.PrepareClickPopup(_seasonPopup, _seasonPicker, _seasonSurface)) return;
        _seasonSurface.MaxHeight = Math.Min(310, _seasonSurface.MaxHeight);
        // 110 is kept for the header and the actions, and the result is clamped to 38–190.
        // Example: a surface MaxHeight of 250 gives 140; 310 gives 200, capped to 190; 120 gives
        // 10, raised to 38.
        _seasonScroll.MaxHeight = Math.Max(38, Math.Min(190, _seasonSurface.MaxHeight - 110));
        _seasonPopup.IsOpen = true;
    }

    private void CloseSeasonPicker(bool restoreFocus = false)
    {
        _seasonPopup.IsOpen = false;
        _seasonPopup.PlacementTarget = null;
        _seasonPopup.CustomPopupPlacementCallback = null;
        // Focus goes back to the picker only when asked, the dialog is open and the button is
        // visible.
        if (restoreFocus && !_closed && _seasonPicker?.IsVisible == true) _seasonPicker.Focus();
    }

    private void SelectSeasons(IEnumerable<int> seasons, bool include)
    {
        // Clicks during initialization or after closing are ignored.
        if (_closed || _initializing) return;
        var selected = seasons.ToHashSet();
        // Only episode sources with a non-negative season in the chosen set are affected.
        var changedSources = CurrentSources().Where(source => IsSeriesSource(source)
            && source.Season is { } season
            && season >= 0 && selected.Contains(season)).ToArray();
        var changedPaths = changedSources.Select(source => source.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Known season sidecars whose ParentPath is one of the changed paths follow their source.
        var changedFolders = _knownSeasonSidecars.Values.Where(source => changedPaths.Contains(source.ParentPath));
        foreach (var source in changedSources.Concat(changedFolders))
        {
            // Including removes a path from _excluded only when its source exists and is not
            // unavailable. Any other path, including one being included, is added to _excluded.
            if (include && !source.MissingSource && !_unavailable.Contains(source.Path)) _excluded.Remove(source.Path);
            else _excluded.Add(source.Path);
        }
        InvalidatePreview();
    }
}
