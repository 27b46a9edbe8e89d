/*
 * Implements the rename dialog's settings autosave, its close-time save, its constructor and a set
 * of small control factories. Edits, preset changes and IME composition end call
 * SchedulePreferenceSave, which restarts a 250 ms timer; each tick calls PersistPreferencesAsync.
 * That method snapshots the settings, drops unchanged snapshots and chains every write after the
 * previous one through _settingsWrite. Closing is cancelled once, the latest settings are saved,
 * and the window closes only after success or the user's confirmation. The constructor builds the
 * layout, wires control events to preview invalidation and preference saving, and keeps the editor
 * disabled until LoadSettingsAsync runs on Loaded.
 */
using FusePlayer.Controls;
using FusePlayer.Services;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// Debounce timer: every scheduled save restarts it, so a write happens only after 250 ms
    /// without further changes.
    /// </summary>
    private readonly DispatcherTimer _settingsTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Tail of the chain of settings writes; it starts completed with true so the first write has
    /// nothing to wait for.
    /// </summary>
    private Task<bool> _settingsWrite = Task.FromResult(true);
    /// <summary>
    /// JSON of the last snapshot queued for writing, used to skip duplicate writes of identical
    /// settings.
    /// </summary>
    private string? _queuedSettingsSignature;
    /// <summary>
    /// Incremented per queued write; only the write whose revision is still current may update the
    /// status notice.
    /// </summary>
    private long _settingsRevision;
    /// <summary>
    /// True while an IME composition is in progress; the timer stays stopped so half-composed text
    /// is not saved.
    /// </summary>
    private bool _settingsComposing;
    /// <summary>
    /// Set while the close-time save runs; blocks new autosaves and repeated close handling.
    /// </summary>
    private bool _settingsClosePending;
    /// <summary>
    /// Set once the close-time save has succeeded or been waived, letting the next Closing pass
    /// through.
    /// </summary>
    private bool _settingsCanClose;
    private readonly IReadOnlyList<MediaRenameCandidate> _candidates;
    private readonly ComboBox _preset = new();
    private readonly ComboBox _order = new();
    private readonly ComboBox _deleteMode = new();
    private readonly Dictionary<string, TextBox> _text = new();
    private readonly Dictionary<string, CheckBox> _toggles = new();
    private readonly DataGrid _grid = new();
    private readonly TextBlock _summary = new();
    private readonly TextBlock _scope = new();
    private readonly TextBlock _location = new();
    private readonly TextBlock _previewHeader = new();
    private readonly TextBlock _detailStatus = new();
    private readonly TextBox _sourcePath = new();
    private readonly TextBox _targetPath = new();
    private readonly TextBox _override = new();
    private readonly TextBox _sourceName = new();
    private readonly TextBox _targetName = new();
    private readonly TextBlock _overrideCaption = new();
    private readonly Button _apply;
    private readonly Button _preview;
    private readonly Button _browse;
    private readonly DockPanel _destinationEditor = new();
    private readonly TextBox _commonDestinationPath = new();
    private readonly StackPanel _commonDestinationSection = new();
    private readonly Button _chooseCommonDestination = new();
    private readonly Button _clearCommonDestination = new();
    private string? _commonDestination;
    private string? _lastCommonDestination;
    private string _filePattern;
    private string _folderPattern = string.Empty;
    /// <summary>
    /// Source paths left out of renaming; candidates with a missing source are also listed in
    /// _unavailable by the constructor.
    /// </summary>
    private readonly HashSet<string> _excluded = new();
    private readonly HashSet<string> _unavailable = new();
    /// <summary>
    /// Per-source manual target names, keyed by the path shown in the detail pane; blank text
    /// removes the entry.
    /// </summary>
    private readonly Dictionary<string, string> _overrides = new();
    private List<MediaRenameRow> _rows = new();
    private CancellationTokenSource? _request;
    private int _generation;
    private bool _busy;
    private bool _closed;
    private bool _validPreview;
    private bool _initializing;
    private bool _updatingDetail;
    private string? _detailPath;
    private readonly Dictionary<string, string> _tokenTextOverrides = new();
    private readonly ComboBox _formatFamily = new();
    private readonly TextBlock _liveResult = new();
    private readonly Dictionary<string, StackPanel> _optionViews = new();
    private readonly Dictionary<string, OptionTab> _optionTabs = new();
    private readonly Grid _previewSurface = new();
    private readonly Grid _optionContent = new();
    private readonly Border _optionSurface = new();
    private readonly TextBlock _optionTitle = new();
    private readonly TextBlock _optionHint = new();
    private string? _activeOption;
    private bool _loadingPresets;
    private Button? _guideButton;
    /// <summary>
    /// Either "folders", "series" or "files", chosen in the constructor; it is read by code outside
    /// this file.
    /// </summary>
    private string _preferenceContext;
    private bool _restoringSettings;
    private bool _settingsLoaded;
    private string? _settingsNotice;
    private readonly Dictionary<string, string> _restoredDigitText = new();
    private DataGridTextColumn? _seasonColumn;
    private StackPanel? _seasonSelector;
    private Button? _seasonPicker;
    private readonly TextBlock _seasonPickerText = new();
    private readonly TextBlock _seasonNote = new();
    private readonly TextBlock _seasonCount = new();
    private readonly UniformGrid _seasonTiles = new();
    private readonly Popup _seasonPopup = new();
    private Border? _seasonSurface;
    private ScrollViewer? _seasonScroll;
    private readonly Dictionary<int, ToggleButton> _seasonButtons = new();
    private readonly Dictionary<string, MediaRenameCandidate> _knownSeasonSidecars = new();
    private readonly UniformGrid _templateValues = new();
    private readonly Dictionary<string, TemplateValueField> _templateFields = new();
    private readonly Dictionary<string, int> _templateNumberDigits = new();
    private readonly Dictionary<string, string> _templateNumberPrefixes = new();
    private bool _updatingTemplateValues;

    private void InitializePreferencePersistence()
    {
        // The tick stops the timer first so each debounce period writes at most once; a
        // composition that started meanwhile postpones the write.
        _settingsTimer.Tick += async (_, _) =>
        {
            _settingsTimer.Stop();
            if (!_settingsComposing) await PersistPreferencesAsync();
        };
        _formatFamily.SelectionChanged += (_, _) => SchedulePreferenceSave();
        // Both handlers are registered with handledEventsToo set to true, so composition events
        // still arrive after a child control has handled them.
        AddHandler(TextCompositionManager.PreviewTextInputStartEvent,
            new TextCompositionEventHandler((_, _) => { _settingsComposing = true; _settingsTimer.Stop(); }), true);
        AddHandler(TextCompositionManager.PreviewTextInputEvent,
            new TextCompositionEventHandler((_, _) => { _settingsComposing = false; SchedulePreferenceSave(); }), true);
        // Losing focus ends any composition state so a save is not postponed indefinitely.
        LostKeyboardFocus += (_, _) => { _settingsComposing = false; SchedulePreferenceSave(); };
        Closing += PreferencesOnClosing;
    }

    /// <summary>
    /// Rebuilds the scope line from the folders toggle and either the given count or the current
    /// sources, then appends any settings notice, e.g. "Fichiers à renommer · 12 · Réglages
    /// mémorisés".
    /// </summary>
    private void UpdatePreferenceScope(int? count = null)
    {
        _scope.Text = LocalizationService.Format(On("folders") ? "Dossiers à renommer · {0}" : "Fichiers à renommer · {0}",
            count ?? CurrentSources().Count());
        if (_settingsNotice is not null) _scope.Text += " · " + _settingsNotice;
    }

    private void SchedulePreferenceSave()
    {
        // No autosave during setup, settings restore, preset loading, after close or while the
        // close-time save runs.
        if (_initializing || _restoringSettings || _loadingPresets || _closed || _settingsClosePending) return;
        _settingsTimer.Stop();
        // Stop then Start restarts the full interval; while composing, the timer is only stopped.
        if (!_settingsComposing) _settingsTimer.Start();
    }

    /// <summary>
    /// Returns true only when the current settings are stored, or when nothing needs saving because
    /// the dialog is initializing, restoring or closed. Failures while capturing or serializing the
    /// snapshot return false and show the failure notice.
    /// </summary>
    private async Task<bool> PersistPreferencesAsync()
    {
        if (_initializing || _restoringSettings || _closed) return true;
        try
        {
            var snapshot = CapturePreferences();
            string signature = JsonSerializer.Serialize(snapshot);
            // An identical snapshot reuses the pending or successful write. If the last write
            // returned false or faulted, the same snapshot falls through and is queued again as a
            // retry.
            if (signature == _queuedSettingsSignature &&
                   (!_settingsWrite.IsCompleted || _settingsWrite.IsCompletedSuccessfully && _settingsWrite.Result))
                return await _settingsWrite;

            // The new write waits for the previous one, so writes reach the store in order and an
            // older snapshot cannot overwrite a newer one.
            var previous = _settingsWrite;
            _queuedSettingsSignature = signature;
            long revision = ++_settingsRevision;
            _settingsNotice = L("Mémorisation des réglages…");
            UpdatePreferenceScope();
            _settingsWrite = WritePreferencesAfterAsync(previous, snapshot, revision);
            return await _settingsWrite;
        }
        catch (Exception error)
        {
            UiPerformanceTrace.Event("RENAME_SETTINGS_CAPTURE_FAILED", "error=" + error.GetType().Name);
            _settingsNotice = L("Réglages non mémorisés — réessayez en fermant");
            if (!_closed) UpdatePreferenceScope();
            return false;
        }
    }

    /// <summary>
    /// Awaits the earlier write, then runs the store's Save as disk work on the shared background
    /// scheduler. Any exception becomes false and is traced with the preference context.
    /// </summary>
    private async Task<bool> WritePreferencesAfterAsync(Task<bool> previous, MediaRenamePreferences snapshot, long revision)
    {
        bool saved;
        try
        {
            await previous;
            saved = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                "rename.settings.autosave", BackgroundWorkPriority.Interaction, BackgroundResource.Disk,
                _ => Task.FromResult(MediaRenamePreferenceStore.Save(snapshot)));
        }
        catch (Exception error)
        {
            saved = false;
            UiPerformanceTrace.Event("RENAME_SETTINGS_AUTOSAVE_FAILED",
                "context=" + snapshot.Context + " error=" + error.GetType().Name);
        }

        // Example: revisions 3 and 4 are queued. When write 3 completes, _settingsRevision is
        // already 4, so only write 4 sets the final notice.
        if (!_closed && revision == _settingsRevision)
        {
            _settingsNotice = L(saved
                ? "Réglages mémorisés"
                : "Réglages non mémorisés — réessayez en fermant");
            UpdatePreferenceScope();
        }
        return saved;
    }

    private void PreferencesOnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Passes closes through once saving is done or waived, during initialization, or after the
        // window has closed.
        if (_settingsCanClose || _initializing || _closed) return;
        e.Cancel = true;
        if (_settingsClosePending) return;
        _settingsClosePending = true;
        // The requested DialogResult is kept and reapplied after saving. That later close runs
        // through this handler again and passes because _settingsCanClose is set.
        bool? result = DialogResult;
        _settingsTimer.Stop();
        // The async save is posted to the dispatcher because the Closing handler cannot await; it
        // runs after this cancellation has returned.
        _ = Dispatcher.BeginInvoke(new Action(async () =>
        {
            await SavePreferencesAndCloseAsync(result);
        }));
    }

    private async Task SavePreferencesAndCloseAsync(bool? result)
    {
        try
        {
            // The window is disabled so no setting changes while the final snapshot is captured
            // and written.
            IsEnabled = false;
            _settingsComposing = false;
            bool saved = await PersistPreferencesAsync();
            // The window may have closed during the await; it must then not be touched.
            if (_closed) return;
            IsEnabled = true;
            // When saving fails, the user must confirm closing without saving. Any answer other
            // than true returns, leaving the window open; the finally block clears the pending
            // flag so the next close attempt saves again.
            if (!saved && !SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(
                "Réglages non enregistrés",
                "Continuer sans mémoriser les réglages ?",
                "Vos derniers réglages n’ont pas pu être enregistrés. Annulez pour réessayer, ou continuez sans les mémoriser. Cette sauvegarde ne renomme aucun fichier.",
                (result == true ? "Continuer sans mémoriser" : "Fermer sans mémoriser"),
                false, false, false, true), this) == true) return;
            _settingsCanClose = true;
            if (result.HasValue) DialogResult = result.Value;
            // Skips Close when the window has already closed, for example through the DialogResult
            // just assigned.
            if (!_closed) Close();
        }
        catch (Exception error)
        {
            // On an unexpected error the window is re-enabled and stays open with the failure
            // notice, so closing can be retried.
            UiPerformanceTrace.Event("RENAME_SETTINGS_CLOSE_FAILED", "error=" + error.GetType().Name);
            if (!_closed)
            {
                IsEnabled = true;
                _settingsNotice = L("Réglages non mémorisés — réessayez en fermant");
                UpdatePreferenceScope();
            }
        }
        finally { _settingsClosePending = false; }
    }
    internal IReadOnlyList<MediaRenameRow> ApprovedRows { get; private set; } = Array.Empty<MediaRenameRow>();

    internal RenameManagerDialog(IReadOnlyList<MediaRenameCandidate> candidates,
        MediaRenamePreset initialPreset = MediaRenamePreset.Movie,
        bool foldersOnly = false,
        string? contextTitle = null)
    {
        _candidates = candidates;
        // Example: a file list with at least one series source gets the "series" context, while
        // foldersOnly always wins with "folders".
        _preferenceContext = foldersOnly ? "folders"
            : candidates.Any(item => IsSeriesSource(item)) ? "series" : "files";
        // Candidates whose source is missing start excluded and are also marked unavailable.
        foreach (var item in candidates.Where(item => item.MissingSource))
        {
            _excluded.Add(item.Path);
            _unavailable.Add(item.Path);
        }
        _filePattern = PrepareTemplateForEditor(MediaRenameService.TemplateFor(initialPreset), importLegacyLabels: false);
        _folderPattern = PrepareTemplateForEditor(_folderPattern, importLegacyLabels: false);
        Title = string.IsNullOrWhiteSpace(contextTitle)
            ? L("Gestionnaire de renommage")
            : L("Renommer") + " — " + contextTitle;
        Width = 1120; Height = 700; MinWidth = 610; MinHeight = 480; UseLayoutRounding = true;
        SecondaryWindowService.SetOpeningWidthRatio(this, 0.9);
        SecondaryWindowService.SetOpeningHeightRatio(this, 0.9);
        SecondaryWindowService.SetSizePreferenceKey(this, "RenameManager");
        SecondaryWindowService.SetAdaptiveContent(this, true);

        _apply = Button("Renommer", "FuseAccentButton"); _apply.IsEnabled = false; _apply.MinWidth = 180;
        _preview = Button("Actualiser l’aperçu", "FuseButton");
        _browse = Button("Choisir un dossier…", "FuseButton");

        // BuildLayout returns three buttons: Item1 saves a template, Item2 deletes one and Item3
        // starts a preview with the arguments true and false.
        var layout = BuildLayout(contextTitle, foldersOnly, initialPreset);
        layout.Item3.Click += async (_, _) => await GeneratePreviewAsync(true, false);
        _preset.SelectionChanged += (_, _) =>
        {
            if (_loadingPresets || _preset.SelectedItem is not PresetChoice selected) return;
            // A Custom choice without an Id keeps the current pattern and only schedules a save.
            if (selected.Value == MediaRenamePreset.Custom && selected.Id is null)
            {
                SchedulePreferenceSave();
                return;
            }
            if (selected.Presentation is MediaRenameTemplatePresentation presentation)
            {
                // Every known number prefix is reset to its default before the preset's own digits
                // and prefixes are applied, so no prefix from the previous preset survives.
                foreach (string field in _templateNumberPrefixes.Keys.ToArray())
                    _templateNumberPrefixes[field] = DefaultNumberPrefix(field);
                foreach (var (field, digits) in presentation.Digits) _templateNumberDigits[field] = digits;
                foreach (var (field, prefix) in presentation.Prefixes) _templateNumberPrefixes[field] = prefix;
                _text["pattern"].Text = PrepareTemplateForEditor(presentation.EditorPattern, importLegacyLabels: false);
            }
            else
            {
                // Without a presentation, the preset's own pattern or the built-in template is
                // used; legacy labels are imported only for saved presets, which have an Id.
                _text["pattern"].Text = PrepareTemplateForEditor(
                    selected.Pattern ?? MediaRenameService.TemplateFor(selected.Value),
                    importLegacyLabels: selected.Id is not null);
            }
            RefreshTemplateValues();
            InvalidatePreview();
        };
        _order.SelectionChanged += (_, _) => InvalidatePreview();
        _deleteMode.SelectionChanged += (_, _) => { UpdateDependencies(); InvalidatePreview(); };
        // Only boxes already registered in _text at this point get this handler; a box added later
        // would not refresh indicators or the preview.
        foreach (var box in _text.Values)
            box.TextChanged += (_, _) => { RefreshOptionIndicators(); InvalidatePreview(); };
        foreach (var (key, box) in _toggles)
        {
            box.Checked += (_, _) => Changed(key);
            box.Unchecked += (_, _) => Changed(key);
        }
        _grid.SelectionChanged += (_, _) => UpdateDetail();
        // One routed Click handler on the grid covers the row check boxes; rows whose CanInclude
        // is false are ignored and their exclusion state stays unchanged.
        _grid.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, args) =>
        {
            if (args.OriginalSource is not CheckBox { DataContext: PreviewLine row } box || !row.CanInclude) return;
            if (box.IsChecked == true) _excluded.Remove(row.SourcePath);
            else _excluded.Add(row.SourcePath);
            InvalidatePreview();
        }));
        _override.TextChanged += (_, _) =>
        {
            // Ignores programmatic text changes while the detail pane is filled, and changes when
            // no row is shown.
            if (_updatingDetail || _detailPath is null) return;
            if (string.IsNullOrWhiteSpace(_override.Text)) _overrides.Remove(_detailPath);
            else _overrides[_detailPath] = _override.Text;
            InvalidatePreview();
        };
        _preview.Click += async (_, _) => await GeneratePreviewAsync(false, false);
        _apply.Click += async (_, _) => await ApproveAsync();
        _browse.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = L("Dossier de destination") };
            if (SecondaryWindowService.ShowDialog(dialog, this) == true) _text["root"].Text = dialog.FolderName;
        };
        _chooseCommonDestination.Click += (_, _) => ChooseCommonDestination();
        _clearCommonDestination.Click += (_, _) => SetCommonDestination(null);
        layout.Item1.Click += async (_, _) => await SaveTemplateAsync();
        layout.Item2.Click += async (_, _) => await DeleteTemplateAsync();
        Loaded += async (_, _) => await LoadSettingsAsync(initialPreset);
        InitializePreferencePersistence();
        // After close, the timer and season picker are stopped, the pending request is cancelled
        // and _generation is advanced.
        Closed += (_, _) => { _closed = true; _settingsTimer.Stop(); CloseSeasonPicker(false); _generation++; _request?.Cancel(); };

        var actions = _optionContent;
        // The grid, options and preview stay disabled until the saved settings are loaded on
        // Loaded.
        _grid.IsEnabled = actions.IsEnabled = _preview.IsEnabled = false;
        if (_seasonPicker is not null) _seasonPicker.IsEnabled = false;
        _summary.Text = L("Chargement des réglages mémorisés…");
        UpdateDependencies();
        ShowInitialRows();
    }

    private static string L(string text) => LocalizationService.Get(text);
    private static WrapPanel Wrap() => new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Creates a button with localized text and a style bound through SetResourceReference, so
    /// later changes to the style resource are picked up.
    /// </summary>
    private static Button Button(string text, string style = "FuseButton")
    {
        Button button = new()
        {
            Content = L(text), MinWidth = 105, Margin = new Thickness(0, 6, 10, 0), Padding = new Thickness(12, 6, 12, 6)
        };
        button.SetResourceReference(StyleProperty, style);
        return button;
    }
    private static TextBlock Label(string value, double size = 12)
    {
        TextBlock label = new()
        {
            Text = L(value), TextWrapping = TextWrapping.Wrap, FontSize = size,
            Margin = new Thickness(0, 4, 10, 6), VerticalAlignment = VerticalAlignment.Center
        };
        label.SetResourceReference(SettingPresentation.ForegroundProperty, "TextSecondary");
        return label;
    }
    /// <summary>
    /// Shows the localized values and selects the first one, so a combo box never starts empty.
    /// </summary>
    private static void ConfigureCombo(ComboBox combo, params string[] values)
    {
        combo.SetResourceReference(StyleProperty, "SecondaryDialogComboBox");
        combo.MinWidth = 190;
        combo.ItemsSource = values.Select(L).ToArray();
        combo.SelectedIndex = 0;
    }
    /// <summary>
    /// Gives the control the caption as its automation name and stacks the caption label above the
    /// control.
    /// </summary>
    private static void Field(Panel panel, string caption, FrameworkElement control)
    {
        AutomationProperties.SetName(control, L(caption));
        var stack = new StackPanel { Margin = new Thickness(0, 0, 14, 6) };
        stack.Children.Add(Label(caption));
        stack.Children.Add(control);
        panel.Children.Add(stack);
    }
    /// <summary>
    /// Registers the box in _text under key; other code reads boxes by key, for example "pattern"
    /// and "root".
    /// </summary>
    private void Text(Panel panel, string key, string caption, string value, double width = double.NaN)
    {
        var box = new TextBox { Text = value, Width = width };
        box.SetResourceReference(StyleProperty, "SecondaryDialogTextBox");
        AutomationProperties.SetName(box, L(caption)); _text[key] = box; Field(panel, caption, box);
    }
    private void Number(Panel panel, string key, string caption, int value)
    {
        // The value is formatted with the invariant culture, and the number-box style then
        // replaces the text-box style set by Text.
        Text(panel, key, caption, value.ToString(System.Globalization.CultureInfo.InvariantCulture), 94);
        _text[key].SetResourceReference(StyleProperty, "FuseSettingsNumberBox");
    }
    /// <summary>
    /// Registers the check box in _toggles under key; the constructor later wires Checked and
    /// Unchecked for every registered toggle to Changed.
    /// </summary>
    private void Toggle(Panel panel, string key, string caption, bool value)
    {
        var toggle = new CheckBox { Content = L(caption), IsChecked = value, Margin = new Thickness(0, 8, 18, 8) };
        toggle.SetResourceReference(StyleProperty, "FuseSettingsToggle");
        _toggles[key] = toggle; panel.Children.Add(toggle);
    }
}
