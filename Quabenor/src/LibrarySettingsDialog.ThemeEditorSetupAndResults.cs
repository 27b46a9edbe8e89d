/*
 * Runs the Apparence group of the settings dialog and exposes the values the dialog's controls
 * hold. InitializeThemeEditor records the theme in effect when the editor opens and builds the
 * rows that edit `_themeDraft`. Most selectors re-run PreviewTheme when they change, so the whole
 * interface shows the draft at once. If the window closes without `DialogResult == true` and
 * without an import, the recorded theme is reapplied. Transparency text is filtered on typing and
 * pasting, and `_themeTransparencySteps` checks it against 0–25. The public properties read
 * checkbox, radio and combo state on demand and fall back to fixed defaults when text does not
 * parse.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer
{
    /// <summary>
    /// Interaction logic for LibrarySettingsDialog.xaml
    /// </summary>
    public partial class LibrarySettingsDialog : Window
    {
        /// <summary>
        /// Anonymous types compare by value, so two fingerprints are equal exactly when these five
        /// properties match. DisplayId counts only when a specific screen is targeted and refresh
        /// is not disabled; otherwise it is fixed to empty. For example, changing the stored screen
        /// while Mode is Disabled leaves the fingerprint unchanged.
        /// </summary>
        private object RefreshSettingsFingerprint()
        {
            var settings = DisplayRefreshSettings;
            return new
            {
                settings.Mode,
                settings.Target,
                settings.DelaySeconds,
                settings.RestoreAfterPlayback,
                DisplayId = settings.Target == DisplayRefreshTarget.SpecificScreen && settings.Mode != DisplayRefreshMode.Disabled ? settings.DisplayId : string.Empty
            };
        }

        private void InitializeThemeEditor()
        {
            // `_themeBeforePreview` keeps the theme as it was before any preview, so Cancel or
            // closing the window can restore it. All edits go to `_themeDraft`.
            _themeBeforePreview = Services.ThemeService.Current;
            _themeDraft = _themeBeforePreview.ValidatedCopy();
            // Saving (`DialogResult == true`) keeps the previewed theme. A settings import also
            // keeps it and must not be overwritten here. Every other way of closing reapplies the
            // earlier theme without diagnostics.
            Closed += (_, _) =>
            {
                if (DialogResult != true && !SettingsImported)
                    Services.ThemeService.Apply(_themeBeforePreview, diagnostics: false);
            };
            var panel = new StackPanel();
            ThemeSettingsHost.Child = new SettingGroup
            {
                Title = "Apparence",
                Description = "Aperçu immédiat dans toute l’interface. Enregistrer conserve le choix ; Annuler rétablit l’apparence précédente. Les images média restent inchangées.",
                Content = panel
            };

            // Each item pairs a display name with the enum value, which becomes the combo's
            // SelectedValue. The base list leaves out Custom, so a custom theme must be built on
            // one of the built-in themes.
            _themeChoice = AddComboRow("Thème actif",
                Enum.GetValues<FuseTheme>().Select(theme => (Services.ThemeService.DisplayName(theme), (object)theme)).ToArray());
            _themeBase = AddComboRow("Base du thème personnalisé",
                Enum.GetValues<FuseTheme>().Where(theme => theme != FuseTheme.Custom)
                    .Select(theme => (Services.ThemeService.DisplayName(theme), (object)theme)).ToArray());

            var accentContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _themeAccentSwatch = new() { Width = 26, Height = 22, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) };
            _themeAccentSwatch.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderDefault");
            Services.ThemeService.BindCorner(_themeAccentSwatch, "ControlCornerRadius");
            _themeAccentValue = new() { VerticalAlignment = VerticalAlignment.Center, FontFamily = new("Cascadia Mono") };
            _themeAccentValue.SetResourceReference(SettingPresentation.ForegroundProperty, "TextPrimary");
            accentContent.Children.Add(_themeAccentSwatch);
            accentContent.Children.Add(_themeAccentValue);
            _themeAccent = new()
            {
                Style = (System.Windows.Style)FindResource("FuseSettingsButton"),
                Width = 230,
                Content = accentContent,
                ToolTip = "Choisir la couleur d’accent"
            };
            AutomationProperties.SetName(_themeAccent, "Choisir la couleur d’accent");
            AddElementRow("Couleur d’accent", _themeAccent);

            // The label at position index maps to `AccentIntensityLevels[index]`. These five
            // labels therefore need at least five levels in that array, or Select throws.
            _themeOrange = AddComboRow("Intensité de la couleur d’accent",
                new[] { "Très faible", "Faible", "Normal", "Fort", "Très fort" }
                    .Select((label, index) => (label, (object)ThemeAppearance.AccentIntensityLevels[index])).ToArray());
            _themeBackground = AddComboRow("Style de fond",
                ("Uni", ThemeBackground.Solid), ("Backdrop", ThemeBackground.Backdrop), ("Backdrop atténué", ThemeBackground.MutedBackdrop));
            _themeTransparency = new() { Style = (System.Windows.Style)FindResource("FuseSettingsNumberBox") };
            AutomationProperties.SetName(_themeTransparency, Services.LocalizationService.Get("Transparence des surfaces en pourcentage"));
            var transparencyContent = new Grid { Width = 230 };
            transparencyContent.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            transparencyContent.ColumnDefinitions.Add(new());
            transparencyContent.Children.Add(_themeTransparency);
            var unit = new TextBlock { Text = "%", Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            unit.SetResourceReference(SettingPresentation.ForegroundProperty, "TextSecondary");
            Grid.SetColumn(unit, 1);
            transparencyContent.Children.Add(unit);
            // Input is bounded to 0–25 with a step of 1. The initial value comes from the draft's
            // fraction: a Transparency of 0.12 shows as 12.
            _themeTransparencySteps = new(_themeTransparency, 0, 25, 1, () => _themeDraft.Custom.Transparency * 100);
            AddElementRow("Transparence des surfaces", transparencyContent);
            _themeText = AddComboRow("Contraste du texte",
                ("Doux", ThemeTextContrast.Soft), ("Normal", ThemeTextContrast.Normal), ("Élevé", ThemeTextContrast.High));
            _themeCards = AddComboRow("Apparence des cartes",
                ("Minimal", ThemeCardStyle.Minimal), ("Quabenor", ThemeCardStyle.Fuse), ("Accentué", ThemeCardStyle.Emphasized));
            _themeCorners = AddComboRow("Arrondi des coins",
                ("Carré", ThemeCorners.Square), ("Léger", ThemeCorners.Slight), ("Normal", ThemeCorners.Normal), ("Très arrondi", ThemeCorners.Rounded));
            _themeContrastWarning = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0), FontSize = 11.5 };
            _themeContrastWarning.SetResourceReference(SettingPresentation.ForegroundProperty, "Warning");
            panel.Children.Add(_themeContrastWarning);
            // Changing the theme or its base changes which controls apply. The controls are
            // therefore refreshed before the preview is redrawn.
            _themeChoice.SelectionChanged += (_, _) => { RefreshThemeControls(); PreviewTheme(); };
            _themeBase.SelectionChanged += (_, _) => { RefreshThemeControls(); PreviewTheme(); };
            _themeAccent.Click += (_, _) => ChooseThemeAccent();
            _themeOrange.SelectionChanged += (_, _) => PreviewTheme();
            _themeBackground.SelectionChanged += (_, _) => PreviewTheme();
            // The border and tooltip state is updated before previewing, so an invalid entry is
            // flagged as soon as it is typed.
            _themeTransparency.TextChanged += (_, _) => { UpdateTransparencyInputState(); PreviewTheme(); };
            // Setting Handled to true drops the keystroke. Only ASCII digits, comma and period get
            // through, so both decimal separators can be typed.
            _themeTransparency.PreviewTextInput += (_, args) => args.Handled = args.Text.Any(character =>
                !char.IsAsciiDigit(character) && character is not ',' and not '.');
            // Pasting follows the same character rule as typing. Non-text data is refused.
            // Surrounding spaces and a trailing percent sign are stripped, so " 12,5 % " is pasted
            // as "12,5". Anything else containing other characters cancels the paste.
            DataObject.AddPastingHandler(_themeTransparency, (_, args) =>
            {
                if (args.DataObject.GetData(DataFormats.UnicodeText) is not string pasted)
                {
                    args.CancelCommand();
                    return;
                }

                var normalized = pasted.Trim().TrimEnd('%').Trim();
                if (normalized.Any(character => !char.IsAsciiDigit(character) && character is not ',' and not '.'))
                {
                    args.CancelCommand();
                    return;
                }

                args.DataObject = new DataObject(DataFormats.UnicodeText, normalized);
            });
            // Leaving the box rewrites a valid entry in canonical form: the percentage is divided
            // by 100 here and multiplied back by 100 in FormatTransparencyPercentage. Invalid text
            // is left as typed so it stays visible for correction.
            _themeTransparency.LostKeyboardFocus += (_, _) =>
            {
                if (TryReadTransparencyPercentage(out var percentage))
                {
                    _themeTransparency.Text = FormatTransparencyPercentage(percentage / 100d);
                }
            };
            _themeText.SelectionChanged += (_, _) => PreviewTheme();
            _themeCards.SelectionChanged += (_, _) => PreviewTheme();
            _themeCorners.SelectionChanged += (_, _) => PreviewTheme();
            RefreshThemeControls();
            // The base, transparency and background rows apply only while the draft's selected
            // theme is Custom. The controls after the condition are the ones whose changes the
            // rule is tied to.
            _settingDependencies.Add(SettingDependencies.Item(_themeBase), () => _themeDraft!.Selected == FuseTheme.Custom, _themeChoice);
            _settingDependencies.Add(SettingDependencies.Item(_themeTransparency), () => _themeDraft!.Selected == FuseTheme.Custom, _themeChoice, _themeBase);
            _settingDependencies.Add(SettingDependencies.Item(_themeBackground), () => _themeDraft!.Selected == FuseTheme.Custom, _themeChoice, _themeBase);
            // Navigation history retention is written on every close, whatever the dialog result.
            Closed += (_, _) => PersistNavigationHistoryRetention();

            // A row of the Apparence group: a title beside a combo box of (label, value) choices, or
            // beside any element.
            ComboBox AddComboRow(string title, params (string Label, object Value)[] choices)
            {
                // With these paths, the list shows each ThemeChoice's Label, and SelectedValue
                // returns its Value, the enum value the preview code reads.
                var combo = new ComboBox { Width = 230, DisplayMemberPath = "Label", SelectedValuePath = "Value" };
                combo.SetResourceReference(StyleProperty, "SettingsComboBox");
                // Labels are localized here, so callers pass the French source text.
                combo.ItemsSource = choices.Select(choice => new ThemeChoice(Services.LocalizationService.Get(choice.Label), choice.Value)).ToArray();
                AddElementRow(title, combo);
                return combo;
            }

            void AddElementRow(string title, UIElement element) =>
                panel.Children.Add(new SettingItem { Title = title, Content = element });
        }

        /// <summary>
        /// Transparency is checked first: on failure the field gets focus and its text is selected
        /// for retyping. The accent is then checked on the draft's effective values. Either failure
        /// shows a warning and returns false.
        /// </summary>
        private bool ValidateThemeEditor()
        {
            if (!TryReadTransparencyPercentage(out _))
            {
                QuabenorMessageBox.Show(this, "La transparence doit être un nombre compris entre 0 et 25 %.",
                    "Transparence des surfaces", MessageBoxButton.OK, MessageBoxImage.Warning);
                _themeTransparency.Focus();
                _themeTransparency.SelectAll();
                return false;
            }
            if (ThemeAppearance.IsColor(_themeDraft.Effective.Accent))
            {
                return true;
            }
            QuabenorMessageBox.Show(this, "La couleur d’accent doit être au format #RRGGBB.", "Thème personnalisé",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Takes a fraction, not a percentage: 0.125 is formatted as 12.5.
        /// </summary>
        private static string FormatTransparencyPercentage(double fraction) =>
            Controls.QuabenorNumericStepButtons.Format(fraction * 100);

        private bool TryReadTransparencyPercentage(out double percentage) =>
            _themeTransparencySteps.TryRead(out percentage);

        /// <summary>
        /// Invalid input switches the border to the Error resource. The same message goes to both
        /// the tooltip and the automation help text, so assistive tools report it too.
        /// </summary>
        private void UpdateTransparencyInputState()
        {
            var valid = TryReadTransparencyPercentage(out _);
            _themeTransparency.SetResourceReference(Control.BorderBrushProperty, valid ? "BorderDefault" : "Error");
            var toolTip = Services.LocalizationService.Get(valid
                ? "0 à 25 %. Saisie directe ; les flèches Haut / Bas ajustent la valeur de 1 %."
                : "La transparence doit être un nombre compris entre 0 et 25 %.");
            _themeTransparency.ToolTip = toolTip;
            AutomationProperties.SetHelpText(_themeTransparency, toolTip);
        }

        /// <summary>
        /// Read live from the checkboxes. An unchecked or indeterminate box counts as disabled.
        /// </summary>
        internal bool SubtitleAutoAlignmentEnabled => SubtitleAutoAlignmentCheckBox.IsChecked == true;
        internal bool AudioAutoAlignmentEnabled => AudioAutoAlignmentCheckBox.IsChecked == true;

        /// <summary>
        /// Hooks supplied by the dialog's owner. They stay null unless assigned.
        /// </summary>
        public Func<bool>? PrepareBackupRequested { get; set; }

        public Func<bool>? CanRestoreRequested { get; set; }

        public Func<string, Task<bool>>? UndoOperationRequested { get; set; }
        /// <summary>
        /// GetSelectedTag falls back to the given default, here "en", when no usable tag is
        /// selected.
        /// </summary>
        public string InterfaceLanguage => GetSelectedTag(InterfaceLanguageComboBox, "en");
        public string TopmostBehavior => GetSelectedTag(TopmostBehaviorComboBox, "always");
        public bool AutoAnalyzeLibraries => AutoAnalyzeLibrariesCheckBox.IsChecked == true;
        /// <summary>
        /// The checkbox reads as "enabled", so the property is its inverse. An indeterminate (null)
        /// state counts as disabled.
        /// </summary>
        public bool DisableApplicationToolTips => ApplicationToolTipsEnabledCheckBox.IsChecked != true;
        public bool DisablePlayerToolTips => PlayerToolTipsEnabledCheckBox.IsChecked != true;
        public bool ShowMediaCast => ShowMediaCastCheckBox.IsChecked == true;
        public bool ShowOtherMedia => ShowOtherMediaCheckBox.IsChecked == true;
        public bool ShowOtherMediaSameGenre => ShowOtherMediaSameGenreCheckBox.IsChecked == true;
        public bool ShowRelatedMedia => ShowRelatedMediaCheckBox.IsChecked == true;
        public bool ShowMediaTrailer => ShowMediaTrailerCheckBox.IsChecked == true;
        public string PreferredCertificationCountry => GetSelectedTag(CertificationCountryComboBox, "US");
        public bool FileAssociationsEnabled => FileAssociationsEnabledCheckBox.IsChecked == true;
        /// <summary>
        /// Lists the extension of every supported file type, whether or not associations are
        /// enabled.
        /// </summary>
        public IReadOnlyList<string> FileAssociationExtensions =>
            FileAssociationService.SupportedFileTypes.Select(type => type.Extension).ToArray();
        /// <summary>
        /// The custom types are normalized by FileAssociationService each time this is read.
        /// </summary>
        public IReadOnlyList<CustomFileAssociationData> CustomFileAssociationTypes =>
            FileAssociationService.NormalizeCustomTypes(_customFileAssociationTypes);
        public bool RememberMediaSettings => RememberMediaSettingsCheckBox.IsChecked == true;
        public int RecentMediaRetentionDays => ReadInteger(RecentMediaRetentionDaysTextBox, 0, 3650, 0);
        /// <summary>
        /// Returns the in-dialog draft rather than reading a control.
        /// </summary>
        public BigInteger NavigationHistoryRetentionDays => _navigationHistoryRetentionDraft;
        public bool DiagnosticLoggingEnabled => DiagnosticLoggingCheckBox.IsChecked == true;
        public bool AutoSelectPreferredAudio => AutoSelectPreferredAudioCheckBox.IsChecked == true;
        public string PreferredAudioProfile => GetSelectedTag(PreferredAudioComboBox, "disabled");
        public bool AutoSelectPreferredSubtitle => AutoSelectPreferredSubtitleCheckBox.IsChecked == true;
        public string PreferredSubtitleProfile => GetSelectedTag(PreferredSubtitleComboBox, "default");
        public bool AlwaysPrioritizeForcedSubtitles => AlwaysPrioritizeForcedSubtitlesCheckBox.IsChecked == true;
        public string PreferredForcedSubtitleProfile => GetSelectedTag(PreferredForcedSubtitleComboBox, "default");
        /// <summary>
        /// Set when settings were imported. The close handler then keeps the current theme instead
        /// of restoring the earlier one.
        /// </summary>
        public bool SettingsImported { get; set; }
        public bool KeepLibraryHardDrivesActive => KeepLibraryHardDrivesActiveCheckBox.IsChecked == true;
        public bool HideUnownedSeasons => HideUnownedSeasonsCheckBox.IsChecked == true;
        public bool HideLibrarySidebarScrollbar => HideLibrarySidebarScrollbarCheckBox.IsChecked == true;
        public bool HideLibraryHomeNavigation => HideLibraryHomeNavigationCheckBox.IsChecked == true;
        public bool HideLibraryPlaylistsNavigation => HideLibraryPlaylistsNavigationCheckBox.IsChecked == true;

        /// <summary>
        /// "time" is returned whenever the percentage radio button is not checked, including when
        /// neither option is checked.
        /// </summary>
        public string WatchedThresholdMode
        {
            get
            {
                return WatchedThresholdPercentageRadioButton.IsChecked == true
                    ? "percentage"
                    : "time";
            }
        }

        public double WatchedThresholdValue
        {
            get
            {
                // Only whole numbers in invariant format are accepted. "7" gives 7, but "7.5" or
                // empty text gives the fallback 5. The value is not range-checked here.
                return int.TryParse(
                    WatchedThresholdValueTextBox.Text,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int value
                )
                    ? value
                    : 5;
            }
        }

        public string StartedThresholdMode
        {
            get
            {
                return StartedThresholdPercentageRadioButton.IsChecked == true
                    ? "percentage"
                    : "time";
            }
        }

        public double StartedThresholdValue
        {
            get
            {
                // Same parsing as WatchedThresholdValue: anything that is not a plain integer
                // falls back to 5.
                return int.TryParse(
                    StartedThresholdValueTextBox.Text,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int value
                )
                    ? value
                    : 5;
            }
        }

        public bool MarkEpisodeWatchedOnNextEpisode => MarkEpisodeWatchedOnNextEpisodeCheckBox.IsChecked == true;

        public string NextEpisodeWatchedThresholdMode =>
            NextEpisodeWatchedThresholdPercentageRadioButton.IsChecked == true
                ? "percentage"
                : "time";

        /// <summary>
        /// Unlike the other thresholds, unparseable text here falls back to 25.
        /// </summary>
        public double NextEpisodeWatchedThresholdValue =>
            int.TryParse(
                NextEpisodeWatchedThresholdValueTextBox.Text,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value)
                ? value
                : 25;

    }
}
