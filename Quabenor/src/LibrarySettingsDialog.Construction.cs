/*
 * Builds the library settings window: the constructor receives the current values of every
 * setting, fills the dialog's controls from them and prepares each sub-editor, and the handlers
 * then keep dependent controls, unit labels and the visible category page in step as the user
 * edits. Setup order matters here: `_primarySettingsInitialized` must become true before
 * track-preference dependencies refresh, and `InitializeSettingDependencies` runs only after every
 * control has its first value. Category switching remembers a scroll offset per page in
 * `_settingsSectionOffsets`. Saving closes the dialog with a true result only when the theme,
 * display-refresh and quick-action validators all pass; cancel and close always return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FusePlayer.Controls;
using FusePlayer.Dialogs;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog : Window
{
    /// <summary>
    /// Working copy of the context menu configuration; it starts empty and is replaced by whatever
    /// the context menu editor builds.
    /// </summary>
    private ContextMenuSettings _contextMenuDraft = new();
    private readonly ObservableCollection<ContextMenuActionChoice> _contextMenuItems = new();
    /// <summary>
    /// Shared rule set that enables or disables child controls from a parent checkbox; the
    /// `RefreshFor` calls below ask it to re-evaluate from one or more parents.
    /// </summary>
    private readonly SettingDependencies _settingDependencies = new();
    private List<HomeSectionSettings> _editedHomeSections = new();
    private IReadOnlyList<(string Id, string Name)> _homeEditorLibraries = Array.Empty<(string Id, string Name)>();
    private IReadOnlyList<CustomPlaylistData> _homeEditorPlaylists = Array.Empty<CustomPlaylistData>();
    /// <summary>
    /// Ordinal comparison, so section keys that differ only in letter case count as different
    /// expanded sections.
    /// </summary>
    private readonly HashSet<string> _expandedHomeSections = new(StringComparer.Ordinal);
    private readonly ObservableCollection<Border> _homeEditorRows = new();
    /// <summary>
    /// Each home section detail panel gets its own dependency set, kept separate from the
    /// dialog-wide `_settingDependencies`.
    /// </summary>
    private readonly Dictionary<StackPanel, SettingDependencies> _homeDetailDependencies = new();
    /// <summary>
    /// Starts at one, the same value `InitializePrimarySettings` uses when no navigation retention
    /// is stored.
    /// </summary>
    private BigInteger _navigationHistoryRetentionDraft = BigInteger.One;
    /// <summary>
    /// Ticks every five seconds once started; the interval is fixed here.
    /// </summary>
    private readonly DispatcherTimer _performanceTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly ObservableCollection<PerformanceEventRow> _performanceRows = new();
    private readonly List<QuickActionSlot> _quickActionSlots = new();
    /// <summary>
    /// Holds the last quick-action configuration that was accepted, separate from the slots
    /// currently being edited.
    /// </summary>
    private CardQuickActionSettings _quickActionsLastValid = new();
    /// <summary>
    /// Text disclosure and theme values captured before a live preview, kept apart from the
    /// editable `_themeDraft`.
    /// </summary>
    private TextDisclosureSettings _textDisclosureBeforePreview = new();
    private ThemeSettings _themeBeforePreview = new();
    private ThemeSettings _themeDraft = new();
    /// <summary>
    /// Empty until `CaptureThemeEditorBaseline` runs at the end of the constructor.
    /// </summary>
    private string _nonThemeBaseline = string.Empty;
    /// <summary>
    /// Maps a category tag to the vertical scroll offset the user last had on that page; a page
    /// never visited reads as offset 0.
    /// </summary>
    private readonly Dictionary<string, double> _settingsSectionOffsets = new(StringComparer.Ordinal);
    private readonly List<CustomFileAssociationData> _customFileAssociationTypes = new();
    /// <summary>
    /// Rows are looked up by extension without regard to letter case, so ".MKV" and ".mkv" map to
    /// the same row.
    /// </summary>
    private readonly Dictionary<string, Grid> _customFileAssociationRows =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly QuabenorBackupService _backupService = new();
    private QuabenorBackupPreferences _backupPreferences = new();

    public LibrarySettingsDialog(
        bool keepLibraryHardDrivesActive,
        bool hideUnownedSeasons,
        bool hideLibrarySidebarScrollbar,
        bool hideLibraryHomeNavigation,
        bool hideLibraryPlaylistsNavigation,
        string watchedThresholdMode,
        double watchedThresholdValue,
        string startedThresholdMode,
        double startedThresholdValue,
        bool markEpisodeWatchedOnNextEpisode,
        string nextEpisodeWatchedThresholdMode,
        double nextEpisodeWatchedThresholdValue,
        Action<string, MenuOptionPreferences> optionsChanged,
        MenuOptionPreferences displayOptions,
        MenuOptionPreferences librarySortOptions,
        MenuOptionPreferences playlistSortOptions,
        IReadOnlyList<string> displayKeys,
        IReadOnlyList<string> librarySortKeys,
        IReadOnlyList<string> playlistSortKeys,
        PrimaryApplicationSettingsData primarySettings,
        IReadOnlyList<HomeSectionSettings> homeSections,
        IReadOnlyList<(string Id, string Name)> homeLibraries,
        IReadOnlyList<CustomPlaylistData> homePlaylists,
        DisplayRefreshSettings displayRefreshSettings,
        ContextMenuSettings contextMenuSettings,
        CardQuickActionSettings cardQuickActions)
    {
        // The option callback, preferences and key lists are stored before `InitializeComponent`
        // so they already exist if any handler fired while the XAML loads needs them.
        _optionsChanged = optionsChanged;
        _displayOptions = displayOptions;
        _librarySortOptions = librarySortOptions;
        _playlistSortOptions = playlistSortOptions;
        _displayKeys = displayKeys;
        _librarySortKeys = librarySortKeys;
        _playlistSortKeys = playlistSortKeys;

        InitializeComponent();
        // Alignment checkboxes are set straight from the primary settings; the remaining primary
        // settings are applied later by `InitializePrimarySettings`.
        SubtitleAutoAlignmentCheckBox.IsChecked = primarySettings.SubtitleAutoAlignmentEnabled;
        AudioAutoAlignmentCheckBox.IsChecked = primarySettings.AudioAutoAlignmentEnabled;
        InitializeNavigationRetentionEditor();
        InitializePerformanceEditor();
        InitializeTextDisclosureEditor();

        InitializeThemeEditor();
        InitializeContextMenuEditor(contextMenuSettings);
        InitializeCardQuickActionEditor(cardQuickActions);
        InitializeDisplayRefreshEditor(displayRefreshSettings);
        InitializeHomeSectionsEditor(homeSections, homeLibraries, homePlaylists);
        ActiveCacheProfileText.Text = LocalizationService.FormatKey(
            "Settings.Storage.ActiveProfile",
            LocalizationService.Get(CacheProfileService.DisplayName(CacheProfileService.ActiveProfile)));
        InitializeBackupSettings();
        KeepLibraryHardDrivesActiveCheckBox.IsChecked = keepLibraryHardDrivesActive;
        HideUnownedSeasonsCheckBox.IsChecked = hideUnownedSeasons;
        HideLibrarySidebarScrollbarCheckBox.IsChecked = hideLibrarySidebarScrollbar;
        HideLibraryHomeNavigationCheckBox.IsChecked = hideLibraryHomeNavigation;
        HideLibraryPlaylistsNavigationCheckBox.IsChecked = hideLibraryPlaylistsNavigation;
        // `InitializePrimarySettings` finishes by calling `UpdatePreferredTrackControlStates`,
        // which returns early at this point because the flag below is still false; the explicit
        // call after the flag is set is what applies the dependency states.
        InitializePrimarySettings(primarySettings);
        _primarySettingsInitialized = true;
        UpdatePreferredTrackControlStates();
        // Only the watched mode is trimmed. A null, blank, "percentage" or "percent" value (any
        // letter case) selects percentage mode; any other text selects time in minutes.
        var normalizedThresholdMode = watchedThresholdMode?.Trim();
        var usesPercentageThreshold =
            string.IsNullOrWhiteSpace(normalizedThresholdMode) ||
            string.Equals(normalizedThresholdMode, "percentage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedThresholdMode, "percent", StringComparison.OrdinalIgnoreCase);
        WatchedThresholdTimeRadioButton.IsChecked = !usesPercentageThreshold;
        WatchedThresholdPercentageRadioButton.IsChecked = usesPercentageThreshold;
        // Non-finite values fall back to 5, then the result is clamped to 1..100 in percentage
        // mode or 1..1440 minutes in time mode. Examples: NaN gives "5"; 2000 in time mode gives
        // "1440"; 0.333 clamps up to 1 and gives "1"; 12.345 gives "12.35".
        WatchedThresholdValueTextBox.Text = Math.Clamp(
            double.IsFinite(watchedThresholdValue) ? watchedThresholdValue : 5d,
            1d,
            usesPercentageThreshold ? 100d : 1440d).ToString("0.##", CultureInfo.InvariantCulture);
        UpdateWatchedThresholdUnit();
        // Compared without trimming, so surrounding spaces make a non-blank value that matches
        // neither keyword and selects time mode.
        var normalizedStartedMode = startedThresholdMode;
        var startedUsesPercentageThreshold =
            string.IsNullOrWhiteSpace(normalizedStartedMode) ||
            string.Equals(normalizedStartedMode, "percentage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedStartedMode, "percent", StringComparison.OrdinalIgnoreCase);
        StartedThresholdTimeRadioButton.IsChecked = !startedUsesPercentageThreshold;
        StartedThresholdPercentageRadioButton.IsChecked = startedUsesPercentageThreshold;
        StartedThresholdValueTextBox.Text = Math.Clamp(
            double.IsFinite(startedThresholdValue) ? startedThresholdValue : 5d,
            1d,
            startedUsesPercentageThreshold ? 100d : 1440d).ToString("0.##", CultureInfo.InvariantCulture);
        UpdateStartedThresholdUnit();
        var normalizedNextEpisodeThresholdMode = nextEpisodeWatchedThresholdMode;
        var nextEpisodeUsesPercentageThreshold =
            string.IsNullOrWhiteSpace(normalizedNextEpisodeThresholdMode) ||
            string.Equals(
                normalizedNextEpisodeThresholdMode,
                "percentage",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                normalizedNextEpisodeThresholdMode,
                "percent",
                StringComparison.OrdinalIgnoreCase);
        NextEpisodeWatchedThresholdTimeRadioButton.IsChecked = !nextEpisodeUsesPercentageThreshold;
        NextEpisodeWatchedThresholdPercentageRadioButton.IsChecked =
            nextEpisodeUsesPercentageThreshold;
        // Same 1..100 or 1..1440 clamp as the other thresholds, but a non-finite value falls back
        // to 25 rather than 5.
        NextEpisodeWatchedThresholdValueTextBox.Text = Math.Clamp(
            double.IsFinite(nextEpisodeWatchedThresholdValue)
                ? nextEpisodeWatchedThresholdValue
                : 25d,
            1d,
            nextEpisodeUsesPercentageThreshold ? 100d : 1440d).ToString(
                "0.##",
                CultureInfo.InvariantCulture);
        MarkEpisodeWatchedOnNextEpisodeCheckBox.IsChecked =
            markEpisodeWatchedOnNextEpisode;
        UpdateNextEpisodeWatchedThresholdUnit();
        // Refreshes the enabled state of the next-episode threshold controls from the checkbox
        // value just assigned.
        UpdateNextEpisodeWatchedThresholdControls();
        // Runs after every checkbox and combo box has its initial value, so the first dependency
        // evaluation reads settled state.
        InitializeSettingDependencies(primarySettings);
        InitializeRelayStatus();
        LocalizationService.ApplyToWindow(this);
        // Invoked by hand with null event arguments so the initially selected category page is
        // shown and its trace event is logged before the user clicks anything.
        CategoryList_OnSelectionChanged(CategoryList, null);
        // Taken last, after localization and all editors are filled, so the baseline reflects the
        // fully initialised dialog.
        CaptureThemeEditorBaseline();
    }
    private void Close_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// The validators are chained with short-circuit `&amp;&amp;`, so the first failure stops the
    /// remaining checks and `DialogResult` is left unset, keeping the dialog open.
    /// </summary>
    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        if (ValidateThemeEditor() &&
            ValidateDisplayRefreshSettings() &&
            ValidateCardQuickActionEditor())
            DialogResult = true;
    }
    /// <summary>
    /// Lets setup code finish the dialog programmatically; saving goes through the same validation
    /// as the Save button, so an invalid editor leaves the dialog open.
    /// </summary>
    internal void CompleteForSetup(bool save)
    {
        if (save) Save_OnClick(this, new());
        else DialogResult = false;
    }
    private void Cancel_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void WatchedThresholdMode_OnChecked(object sender, RoutedEventArgs e) =>
        UpdateWatchedThresholdUnit();

    /// <summary>
    /// Checked events can fire while the XAML is still loading, before the unit text block exists,
    /// so a null block means there is nothing to update yet.
    /// </summary>
    private void UpdateWatchedThresholdUnit()
    {
        if (WatchedThresholdUnitTextBlock is null) return;
        WatchedThresholdUnitTextBlock.Text =
            WatchedThresholdPercentageRadioButton.IsChecked == true ? "%" : "min";
    }

    private void StartedThresholdMode_OnChecked(object sender, RoutedEventArgs e) =>
        UpdateStartedThresholdUnit();

    private void UpdateStartedThresholdUnit()
    {
        if (StartedThresholdUnitTextBlock is null) return;
        StartedThresholdUnitTextBlock.Text =
            StartedThresholdPercentageRadioButton.IsChecked == true ? "%" : "min";
    }

    private void NextEpisodeWatchedThresholdMode_OnChecked(object sender, RoutedEventArgs e) =>
        UpdateNextEpisodeWatchedThresholdUnit();
    private void UpdateNextEpisodeWatchedThresholdUnit()
    {
        if (NextEpisodeWatchedThresholdUnitTextBlock is null) return;
        NextEpisodeWatchedThresholdUnitTextBlock.Text =
            NextEpisodeWatchedThresholdPercentageRadioButton.IsChecked == true
                ? "%"
                : "min";
    }
    private void MarkEpisodeWatchedOnNextEpisode_OnChanged(object sender, RoutedEventArgs e) =>
        UpdateNextEpisodeWatchedThresholdControls();
    /// <summary>
    /// Both controls are checked because this can run from the checkbox's event while the window is
    /// still being built.
    /// </summary>
    private void UpdateNextEpisodeWatchedThresholdControls()
    {
        if (NextEpisodeWatchedThresholdControlsPanel is null ||
            MarkEpisodeWatchedOnNextEpisodeCheckBox is null)
        {
            return;
        }
        _settingDependencies.RefreshFor(MarkEpisodeWatchedOnNextEpisodeCheckBox);
    }

    /// <summary>
    /// Rejects any typed text that contains a non-digit, so decimal points and signs cannot be
    /// typed. `char.IsDigit` also accepts Unicode digits from other scripts.
    /// </summary>
    private void WatchedThresholdValueTextBox_OnPreviewTextInput(
        object sender,
        TextCompositionEventArgs e) =>
        e.Handled = e.Text.Any(character => !char.IsDigit(character));

    private void StartedThresholdValueTextBox_OnPreviewTextInput(
        object sender,
        TextCompositionEventArgs e) =>
        e.Handled = e.Text.Any(character => !char.IsDigit(character));

    private void NextEpisodeWatchedThresholdValueTextBox_OnPreviewTextInput(
        object sender,
        TextCompositionEventArgs e) =>
        e.Handled = e.Text.Any(character => !char.IsDigit(character));

    /// <summary>
    /// All panels are checked for null because selection can change while `InitializeComponent` is
    /// still creating the controls.
    /// </summary>
    private void CategoryList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox categories ||
            InterfacePanel is null ||
            GeneralPanel is null ||
            PlaybackHistoryPanel is null ||
            LibrariesPanel is null ||
            TmdbPanel is null ||
            StoragePanel is null ||
            HomePanel is null ||
            MenusPanel is null ||
            MaintenancePanel is null ||
            PhonePairingPanel is null ||
            AboutPanel is null ||
            AboutContentHost is null)
            return;
        // A non-ListBoxItem selection or an item with a non-string tag yields null, which
        // collapses every panel below and skips the offset bookkeeping.
        var category = (categories.SelectedItem as ListBoxItem)?.Tag as string;
        // Preserve the reader's position independently for each content page.
        // This restores previous cards and subsections when switching back
        // without coupling unrelated category layouts to one another.
        if (category != _activeSettingsCategory &&
            category is not null)
        {
            // The outgoing page's offset is saved before `_activeSettingsCategory` is overwritten,
            // so the key still names the page being left.
            if (_activeSettingsCategory is not null)
                _settingsSectionOffsets[_activeSettingsCategory] =
                    MainSettingsScrollViewer.VerticalOffset;
            _activeSettingsCategory = category;

            // Formatted labels, option lists and section cards can revise
            // their measured height after the selected view becomes visible.
            // Restoring after layout anchors each individual page instead
            // of reusing the offset of the preceding category.
            var restoredOffset = _settingsSectionOffsets.GetValueOrDefault(category);
            // `Loaded` priority runs after layout. The active-category check drops a queued
            // restore if the user has already moved to another page, so a stale offset is never
            // applied.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (_activeSettingsCategory == category)
                    MainSettingsScrollViewer.ScrollToVerticalOffset(restoredOffset);
            });
        }
        // Each page shows only when its tag matches exactly, so at most one panel is visible at a
        // time.
        InterfacePanel.Visibility = category == "Interface" ? Visibility.Visible : Visibility.Collapsed;
        GeneralPanel.Visibility = category == "General" ? Visibility.Visible : Visibility.Collapsed;
        PlaybackHistoryPanel.Visibility = category == "PlaybackHistory" ? Visibility.Visible : Visibility.Collapsed;
        LibrariesPanel.Visibility = category == "Libraries" ? Visibility.Visible : Visibility.Collapsed;
        TmdbPanel.Visibility = category == "Tmdb" ? Visibility.Visible : Visibility.Collapsed;
        StoragePanel.Visibility = category == "Storage" ? Visibility.Visible : Visibility.Collapsed;
        HomePanel.Visibility = category == "Home" ? Visibility.Visible : Visibility.Collapsed;
        MenusPanel.Visibility = category == "Menus" ? Visibility.Visible : Visibility.Collapsed;
        MaintenancePanel.Visibility = category == "Maintenance" ? Visibility.Visible : Visibility.Collapsed;
        PhonePairingPanel.Visibility = category == "PhonePairing" ? Visibility.Visible : Visibility.Collapsed;
        AboutPanel.Visibility = category == "About" ? Visibility.Visible : Visibility.Collapsed;

        // The About view is created lazily on the first visit and reused afterwards; the Closed
        // hook lets it shut down its update view when the dialog closes.
        if (category == "About" && AboutContentHost.Child is null)
        {
            var aboutView = new AboutQuabenorView();
            AboutContentHost.Child = aboutView;
            Closed += (_, _) => aboutView.CloseUpdateView();
        }

        if (!string.IsNullOrWhiteSpace(category))
            UiPerformanceTrace.Event("MAIN_SETTINGS_SECTION_LOAD", category);

    }

    private void OpenPhonePairing_OnClick(object sender, RoutedEventArgs e) =>
        SecondaryWindowService.ShowDialog(
            new PhonePairingDialog(),
            this);

    private void OpenRelayManager_OnClick(object sender, RoutedEventArgs e)
    {
        // The launcher script is looked up in the application's base directory, and the same
        // directory is used as its working directory.
        var managementScript = Path.Combine(AppContext.BaseDirectory, "Gerer-Relais-Quabenor.cmd");
        try
        {
            // The relay is optional. Verify the generated launcher rather than
            // repository files absent from smart publish outputs.
            if (!File.Exists(managementScript))
                throw new FileNotFoundException();
            // Disposing the returned Process object only releases its handle and leaves the
            // launched script running. A null return from `Process.Start` is accepted by `using`.
            using var _ = Process.Start(new ProcessStartInfo(managementScript)
            {
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
        catch (Exception avoidable) when (
            avoidable is IOException ||
            avoidable is UnauthorizedAccessException ||
            avoidable is InvalidOperationException ||
            avoidable is System.ComponentModel.Win32Exception)
        {
            QuabenorMessageBox.Show(
                this,
                LocalizationService.Get("Settings.Phone.OptionalRelay.Unavailable"),
                LocalizationService.Get("Settings.Phone.OptionalRelay"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Maps older or finer-grained category names onto the page tags that exist in the list. For
    /// example "LanguageTracks" selects "PlaybackHistory"; an unknown name with no matching item
    /// leaves the selection unchanged.
    /// </summary>
    public void SelectCategory(string category)
    {
        // Recorded before remapping, because "Backups" and "DiagnosticConfiguration" both become
        // "Maintenance" and only the former should refresh the backup list.
        var requestedBackups = category == "Backups";
        category = category switch
        {
            "Accounts" => "PhonePairing",
            "System" or "LanguageTracks" => "PlaybackHistory",
            "MediaDetails" => "Interface",
            "FileAssociations" or "PerformanceDiagnostics" => "General",
            "Backups" or "DiagnosticConfiguration" => "Maintenance",
            _ => category,
        };
        var item = CategoryList.Items.Cast<object>()
            .FirstOrDefault(candidate => candidate is ListBoxItem tagged && (string)tagged.Tag == category)
            as ListBoxItem;
        if (item is not null)
            CategoryList.SelectedItem = item;
        if (!requestedBackups) return;
        // Before the window is loaded the refresh is deferred to the Loaded event, so it runs
        // against a window that is actually displayed.
        if (IsLoaded) RefreshBackupsDisplay();
        else Loaded += (_, _) => RefreshBackupsDisplay();
    }

    private void InitializePrimarySettings(PrimaryApplicationSettingsData settings)
    {
        InterfaceLanguages.Populate(
            InterfaceLanguageComboBox,
            settings.InterfaceLanguage);
        // Each `SelectTaggedItem` call passes the tag to fall back on when the stored value
        // matches no item, here "always".
        SelectTaggedItem(TopmostBehaviorComboBox, settings.TopmostBehavior, "always");
        AutoAnalyzeLibrariesCheckBox.IsChecked = settings.AutoAnalyzeLibraries;
        // The settings store disable flags while the checkboxes express enabled, hence the
        // negation for both tooltip options.
        ApplicationToolTipsEnabledCheckBox.IsChecked = !settings.DisableApplicationToolTips;
        PlayerToolTipsEnabledCheckBox.IsChecked = !settings.DisablePlayerToolTips;
        ShowMediaCastCheckBox.IsChecked = settings.ShowMediaCast;
        ShowOtherMediaCheckBox.IsChecked = settings.ShowOtherMedia;
        ShowOtherMediaSameGenreCheckBox.IsChecked = settings.ShowOtherMediaSameGenre;
        ShowRelatedMediaCheckBox.IsChecked = settings.ShowRelatedMedia;
        ShowMediaTrailerCheckBox.IsChecked = settings.ShowMediaTrailer;
        SelectTaggedItem(
            CertificationCountryComboBox,
            settings.PreferredCertificationCountry,
            "US");
        FileAssociationsEnabledCheckBox.IsChecked = settings.FileAssociationsEnabled;
        InitializeCustomFileAssociations(settings.CustomFileAssociationTypes);
        RememberMediaSettingsCheckBox.IsChecked = settings.RememberMediaSettings;
        // Stored days are clamped to 0..3650, so -5 shows "0" and 5000 shows "3650".
        RecentMediaRetentionDaysTextBox.Text = Math.Clamp(
            settings.RecentMediaRetentionDays,
            0,
            3650).ToString(CultureInfo.InvariantCulture);
        // A null retention becomes 1 and a negative one becomes 0. BigInteger puts no upper bound
        // on the value shown.
        NavigationHistoryRetentionDaysTextBox.Text = BigInteger.Max(
            BigInteger.Zero,
            settings.NavigationHistoryRetentionDays ?? BigInteger.One)
            .ToString(CultureInfo.InvariantCulture);
        DiagnosticLoggingCheckBox.IsChecked = settings.DiagnosticLoggingEnabled;
        AutoSelectPreferredAudioCheckBox.IsChecked = settings.AutoSelectPreferredAudio;
        SelectTaggedItem(
            PreferredAudioComboBox,
            settings.PreferredAudioProfile,
            "disabled");
        AutoSelectPreferredSubtitleCheckBox.IsChecked = settings.AutoSelectPreferredSubtitle;
        SelectTaggedItem(
            PreferredSubtitleComboBox,
            settings.PreferredSubtitleProfile,
            "default");
        AlwaysPrioritizeForcedSubtitlesCheckBox.IsChecked = settings.AlwaysPrioritizeForcedSubtitles;
        SelectTaggedItem(
            PreferredForcedSubtitleComboBox,
            settings.PreferredForcedSubtitleProfile,
            "default");
        // Returns immediately during construction because `_primarySettingsInitialized` is still
        // false; it only takes effect on later calls.
        UpdatePreferredTrackControlStates();
        DiagnosticLogPathTextBlock.Text = PlayerDiagnosticLog.DiagnosticLogPath;
    }

    private void UpdatePreferredTrackControlStates()
    {
        // The flag guard stops checkbox events raised while primary settings are being assigned
        // from cascading over half-initialised controls.
        if (!_primarySettingsInitialized ||
            AutoSelectPreferredAudioCheckBox is null ||
            PreferredAudioComboBox is null ||
            AutoSelectPreferredSubtitleCheckBox is null ||
            PreferredSubtitleComboBox is null ||
            AlwaysPrioritizeForcedSubtitlesCheckBox is null ||
            PreferredForcedSubtitleComboBox is null)
            return;

        // The declarative rules cascade from each parent checkbox so
        // descendants read the settled enabled state without duplicating
        // each relation here.
        _settingDependencies.RefreshFor(
            AutoSelectPreferredAudioCheckBox,
            AutoSelectPreferredSubtitleCheckBox,
            AlwaysPrioritizeForcedSubtitlesCheckBox);
    }

    private void PreferredTrackPreference_OnChanged(object sender, RoutedEventArgs e) =>
        UpdatePreferredTrackControlStates();

    private void ConfigureTmdb_OnClick(object sender, RoutedEventArgs e) =>
        SecondaryWindowService.ShowDialog(
            new TmdbSettingsDialog(reminder: false),
            this);

    /// <summary>
    /// Clears the list first so a repeated call replaces the entries rather than appending to them.
    /// Each normalized entry is re-created as a new object carrying only title, extension, audio
    /// flag and enabled state.
    /// </summary>
    private void InitializeCustomFileAssociations(
        IReadOnlyList<CustomFileAssociationData> customTypes)
    {
        _customFileAssociationTypes.Clear();
        _customFileAssociationTypes.AddRange(
            FileAssociationService.NormalizeCustomTypes(customTypes)
                .Select(type => new CustomFileAssociationData
                {
                    Title = type.Title,
                    Extension = type.Extension,
                    IsAudio = type.IsAudio,
                    Enabled = type.Enabled
                }));
        // Choices are rebuilt from the list before the enabled state is refreshed from the master
        // checkbox.
        RefreshCustomFileAssociationChoices();
        UpdateCustomFileAssociationState();
    }

    private void FileAssociationsEnabledCheckBox_OnChanged(
        object sender,
        RoutedEventArgs e) => UpdateCustomFileAssociationState();

    /// <summary>
    /// Guarded because the checkbox's Changed event can fire before the custom association panel
    /// has been created.
    /// </summary>
    private void UpdateCustomFileAssociationState()
    {
        if (CustomFileAssociationPanel is null ||
            FileAssociationsEnabledCheckBox is null)
            return;

        _settingDependencies.RefreshFor(FileAssociationsEnabledCheckBox);
    }
}
