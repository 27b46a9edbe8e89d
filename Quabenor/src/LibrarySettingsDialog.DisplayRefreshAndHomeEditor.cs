/*
 * Builds two parts of the settings dialog: the screen refresh-rate editor and the home-sections
 * editor. The refresh editor builds its controls from a validated copy of the settings. It
 * registers dependencies so that sub-options follow the mode, target and delay choices. Once the
 * dialog has loaded, it shows any pending recovery notice and lists the screens, which are read
 * off the UI thread. The home editor keeps a normalized working list of sections and builds one
 * reorderable tile per section. Toggles and drag order write back into that list, and each
 * expanded detail panel owns dependency subscriptions that are disposed on collapse, rebuild and
 * close.
 */
#nullable enable
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using System.Windows.Controls;

namespace FusePlayer;

public partial class LibrarySettingsDialog : System.Windows.Window
{
    /// <summary>
    /// Builds the refresh group inside DisplayRefreshSettingsHost and stores its controls in
    /// fields. Local functions read those controls later, when dependencies are evaluated or the
    /// screen list arrives.
    /// </summary>
    private void InitializeDisplayRefreshEditor(FusePlayer.Models.DisplayRefreshSettings value)
    {
        // The custom delay starts from CustomDelaySeconds, or from DelaySeconds when that is null.
        // For example, DelaySeconds 5 with no custom value puts 5 in the custom box.
        var settings = value.ValidatedCopy(); _lastValidRefreshCustomDelay = settings.CustomDelaySeconds ?? settings.DelaySeconds;
        var content = new System.Windows.Controls.StackPanel();
        DisplayRefreshSettingsHost.Child = new FusePlayer.Controls.SettingGroup
        {
            Title = "Fréquence de l’écran", Description = "Adaptez la fréquence de l’écran à la vidéo et choisissez les conditions de retour à la fréquence précédente.",
            Content = content
        };
        // row and combo work as a pair: row stores a title and the next combo call places it on
        // its setting item, so each row call must come before its combo.
        string pendingTitle = string.Empty;
        void row(string title)
        {
            pendingTitle = title;
        }
        System.Windows.Controls.ComboBox combo(params (string Title, object Value)[] items)
        {
            var newCombo = CreateCombo(items);
            content.Children.Add(new FusePlayer.Controls.SettingItem { Title = pendingTitle, Content = newCombo });
            return newCombo;
        }
        row("Adapter automatiquement la fréquence de l’écran");
        _refreshMode = combo(("Désactivé", FusePlayer.Models.DisplayRefreshMode.Disabled), ("Seulement en plein écran", FusePlayer.Models.DisplayRefreshMode.FullscreenOnly), ("Toujours pendant la lecture", FusePlayer.Models.DisplayRefreshMode.DuringPlayback));
        SetSelected(_refreshMode, settings.Mode);
        row("Écran utilisé pour le changement automatique");
        _refreshTarget = combo(("Écran du lecteur", FusePlayer.Models.DisplayRefreshTarget.PlayerScreen), ("Écran principal", FusePlayer.Models.DisplayRefreshTarget.PrimaryScreen), ("Écran précis", FusePlayer.Models.DisplayRefreshTarget.SpecificScreen));
        SetSelected(_refreshTarget, settings.Target);
        row("Écran précis");
        // Called with no items, so the screen list starts empty until the screens are enumerated
        // on load.
        _refreshMonitor = combo();
        // A saved screen is added at once so the combo has a selection before enumeration
        // finishes; the enumeration later clears it.
        if (!string.IsNullOrWhiteSpace(settings.DisplayId))
        {
            var item = new System.Windows.Controls.ComboBoxItem { Content = settings.DisplayName, Tag = settings.DisplayId }; LocalizationService.SetPreserveUserText(item, true);
            _refreshMonitor.Items.Add(item); _refreshMonitor.SelectedItem = item;
        }
        row("Délai avant changement de fréquence");
        _refreshDelay = combo(("Immédiat", 0d), ("1 seconde", 1d), ("2 secondes", 2d), ("3 secondes", 3d), ("Personnalisé (0–30 secondes)", "custom"));
        // Only 0, 1, 2 or 3 select a preset. For example, 2 selects "2 secondes", while 2.5 or 10
        // selects the custom entry.
        SetSelected(_refreshDelay, settings.DelaySeconds is 0 or 1 or 2 or 3 ? settings.DelaySeconds : "custom");
        // The text uses invariant culture with up to two decimals, so 2.5 shows as "2.5", 4 as "4"
        // and 1.234 as "1.23".
        _refreshCustomDelay = new System.Windows.Controls.TextBox { Style = (System.Windows.Style)FindResource("SettingsNumberBox"), Text = _lastValidRefreshCustomDelay.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), Width = 110, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var customDelayItem = new FusePlayer.Controls.SettingItem { Title = "Délai personnalisé (secondes)", Description = "Une valeur entre 0 et 30 secondes.", Content = _refreshCustomDelay };
        content.Children.Add(customDelayItem);
        // The handler is attached only after Text is set, so the initial value does not pass
        // through RefreshCustomDelayChanged.
        _refreshCustomDelay.TextChanged += RefreshCustomDelayChanged;
        _refreshRestore = new System.Windows.Controls.CheckBox { Style = (System.Windows.Style)FindResource("FuseSettingsToggle"), IsChecked = settings.RestoreAfterPlayback };
        content.Children.Add(new FusePlayer.Controls.SettingItem { Title = "Restaurer la fréquence précédente après lecture", Description = "Rétablit le mode d’écran initial après la lecture (recommandé).", Content = _refreshRestore });
        // Each entry pairs an item with a visibility rule and the controls whose changes
        // re-evaluate that rule. The target, delay and restore options depend only on the mode.
        _settingDependencies.Add(FusePlayer.Controls.SettingDependencies.Item(_refreshTarget), DisplayRefreshEnabled, _refreshMode);
        // The screen list shows only while switching is enabled and the target is SpecificScreen,
        // so it re-evaluates on both mode and target changes.
        _settingDependencies.Add(FusePlayer.Controls.SettingDependencies.Item(_refreshMonitor), () => DisplayRefreshEnabled() && RefreshTarget() == FusePlayer.Models.DisplayRefreshTarget.SpecificScreen, _refreshMode, _refreshTarget);
        _settingDependencies.Add(FusePlayer.Controls.SettingDependencies.Item(_refreshDelay), DisplayRefreshEnabled, _refreshMode);
        // RefreshDelay returns null for the custom entry or when nothing is selected, and null
        // matches none of 0 to 3. In either case the custom box is shown while switching is
        // enabled.
        _settingDependencies.Add(customDelayItem, () => DisplayRefreshEnabled() && RefreshDelay() is not (0 or 1 or 2 or 3), _refreshMode, _refreshDelay);
        _settingDependencies.Add(FusePlayer.Controls.SettingDependencies.Item(_refreshRestore), DisplayRefreshEnabled, _refreshMode);
        var note = new System.Windows.Controls.TextBlock { Text = "Seuls les modes compatibles à résolution identique sont utilisés. L’écran est conservé pour la session, même si le lecteur est déplacé. En mode plein écran, la sortie restaure toujours la fréquence précédente.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 10, 0, 0), FontSize = 11 };
        note.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryShade018");
        content.Children.Add(note);
        var recoveryStatus = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 10, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
        recoveryStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentPrimaryShade009");
        var retryRecovery = new System.Windows.Controls.Button { Content = "Réessayer la restauration de l’écran", Style = (System.Windows.Style)FindResource("FuseSettingsButton"), Padding = new System.Windows.Thickness(12, 8, 12, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 6, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
        content.Children.Add(recoveryStatus); content.Children.Add(retryRecovery);
        // The retry request is raised only if a handler is subscribed. The status then changes to
        // a scheduled message, and passing false hides the retry button until a new notice is set.
        retryRecovery.Click += delegate { RequestDisplayRefreshRetry?.Invoke(); SetRecoveryStatus("Nouvelle tentative planifiée…", false); };
        // Dependencies and the screen list are set up after load, when the window and its
        // resources exist.
        Loaded += (_, _) => NotifyDisplayRefreshDependencies();

        // Any mode other than Disabled switches the refresh rate.
        bool DisplayRefreshEnabled() =>
            _refreshMode.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: FusePlayer.Models.DisplayRefreshMode mode } && mode != FusePlayer.Models.DisplayRefreshMode.Disabled;
        // Returns null when nothing is selected or the Tag is not a DisplayRefreshTarget, so the
        // specific-screen rule then reads false.
        FusePlayer.Models.DisplayRefreshTarget? RefreshTarget() =>
            (_refreshTarget.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as FusePlayer.Models.DisplayRefreshTarget?;
        // A preset delay in seconds; null for the custom entry.
        double? RefreshDelay() => (_refreshDelay.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as double?;
        // Each edit that reads as a valid delay becomes the fallback of the custom box.
        void RefreshCustomDelayChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
            _lastValidRefreshCustomDelay = ReadCustomDisplayRefreshDelay();
        // The notice and its retry button show together; a blank notice hides both.
        void SetRecoveryStatus(string text, bool offerRetry)
        {
            recoveryStatus.Text = LocalizationService.Get(text);
            bool shown = !string.IsNullOrWhiteSpace(recoveryStatus.Text);
            recoveryStatus.Visibility = shown ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            retryRecovery.Visibility = shown && offerRetry ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        // On load: the pending recovery notice of the display service, then the connected screens
        // for the specific-screen choice. A saved screen that is not connected stays listed, marked
        // unavailable, so the saved choice is kept.
        async void NotifyDisplayRefreshDependencies()
        {
            // A null notice becomes an empty string, which hides both the notice and its retry
            // button.
            SetRecoveryStatus(DisplayRefreshService.Shared.RecoveryNotice ?? string.Empty, true);
            try
            {
                // The screen read runs on the thread pool. The await resumes on the dispatcher, so
                // the code after it may touch controls.
                var displays = await Task.Run(() => WindowsDisplayRefresh.Read().Displays);
                // If the dialog was closed or unloaded during the read, the method stops without
                // touching the list.
                if (!IsLoaded) return;
                // Clearing also removes the provisional saved-screen item added during
                // construction.
                _refreshMonitor.Items.Clear();
                foreach (var display in displays)
                    _refreshMonitor.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Tag = display.Id,
                        Content = $"{display.Name} — {display.GdiName} ({display.Source.Width} × {display.Source.Height})"
                    });
                // The code below decides what to do from whether this call left a selection.
                SelectTaggedItem(_refreshMonitor, settings.DisplayId, string.Empty);
                // A saved screen that was not found is added back with an unavailable label and
                // its original Tag, so the saved id is kept when the settings are read back.
                if (_refreshMonitor.SelectedItem == null && !string.IsNullOrWhiteSpace(settings.DisplayId))
                {
                    var missing = new System.Windows.Controls.ComboBoxItem
                    {
                        Content = LocalizationService.Format("{0} — indisponible", settings.DisplayName),
                        DataContext = settings.DisplayName,
                        Tag = settings.DisplayId
                    };
                    _refreshMonitor.Items.Add(missing);
                    _refreshMonitor.SelectedItem = missing;
                }
                else if (_refreshMonitor.SelectedItem == null && _refreshMonitor.Items.Count > 0)
                    _refreshMonitor.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                // The list stays as it was, and a notice says no change will be forced.
                UiPerformanceTrace.Event("DISPLAY_REFRESH_TARGET_SELECTED", "Monitor enumeration unavailable: " + exception.Message);
                // Each failed load appends another notice to the group.
                var notice = new System.Windows.Controls.TextBlock
                {
                    Text = LocalizationService.Get("Liste des écrans indisponible. Aucun changement automatique ne sera forcé."),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };
                notice.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentPrimaryShade009");
                content.Children.Add(notice);
            }
        }
    }

    /// <summary>
    /// A combo box of (title, value) items; each item carries its value as Tag.
    /// </summary>
    private System.Windows.Controls.ComboBox CreateCombo((string Title, object Value)[] items)
    {
        // Item titles are localized, and each Tag keeps the raw value (an enum, a double or
        // "custom") that SetSelected and the readers compare against.
        var combo = new System.Windows.Controls.ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // SetResourceReference makes the style follow later changes to the SettingsComboBox
        // resource instead of reading it once.
        combo.SetResourceReference(StyleProperty, "SettingsComboBox");
        foreach (var (title, value) in items)
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = LocalizationService.Get(title), Tag = value });
        return combo;
    }

    /// <summary>
    /// Selects the item whose Tag equals value; nothing is selected when none does.
    /// </summary>
    private static void SetSelected(System.Windows.Controls.ComboBox combo, object value) =>
        combo.SelectedItem = combo.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, value));

    // Carries the user's edited order and enablement; the returned list is already normalized.
    public IReadOnlyList<FusePlayer.Models.HomeSectionSettings> HomeSections
    {
        // Normalize runs on every read instead of being cached, so each read reflects the current
        // edited order and toggles.
        get { return FusePlayer.Models.HomeSectionSettingsCatalog.Normalize(_editedHomeSections); }
    }

    /// <summary>
    /// Keeps the libraries and playlists for the detail builders and starts from a normalized copy
    /// of the sections. It then builds the rows once.
    /// </summary>
    private void InitializeHomeSectionsEditor(IReadOnlyList<FusePlayer.Models.HomeSectionSettings> sections, IReadOnlyList<(string Id, string Name)> libraries, IReadOnlyList<CustomPlaylistData> playlists)
    {
        _editedHomeSections = FusePlayer.Models.HomeSectionSettingsCatalog.Normalize(sections);
        _homeEditorLibraries = libraries;
        _homeEditorPlaylists = playlists;
        RebuildHomeSectionsEditor();
        // On close, the last drag controller and any open detail subscriptions are disposed, since
        // rebuilds only dispose the previous ones.
        Closed += (_, _) => { _homeReorder?.Dispose(); DisposeHomeDetailDependencies(); };
    }

    /// <summary>
    /// Builds the whole row list from _editedHomeSections, replacing any previous rows and drag
    /// controller.
    /// </summary>
    private void RebuildHomeSectionsEditor()
    {
        // Disposing detail dependencies here prevents removed rows from retaining live subscriptions.
        DisposeHomeDetailDependencies();
        // The panel and rows are cleared, and the old controller disposed, before new tiles are
        // added, so no stale tile stays in the list and no old controller keeps tracking the new
        // rows.
        HomeSectionsEditorPanel.Children.Clear();
        _homeReorder?.Dispose();
        _homeEditorRows.Clear();
        var reorderList = new FuseReorderList { ItemsSource = _homeEditorRows };
        ScrollViewer.SetVerticalScrollBarVisibility(reorderList, ScrollBarVisibility.Disabled);
        HomeSectionsEditorPanel.Children.Add(reorderList);

        // One rounded tile per section; the tile itself is the reorderable row.
        foreach (var section in _editedHomeSections)
        {
            var tile = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(4) };
            tile.Tag = section.Id; // rows are mapped back to their sections via this tag
            tile.SetResourceReference(System.Windows.Controls.Border.CornerRadiusProperty, "ControlCornerRadius");
            var contents = new System.Windows.Controls.StackPanel();
            tile.Child = contents;
            var header = new System.Windows.Controls.Grid { MinHeight = 32 };
            // The header has four columns: a 28-pixel handle, a star-sized title, the toggle in
            // column 2 and the settings button in column 3.
            header.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(28) });
            header.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
            header.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
            // Reorder handle in the first column.
            var handle = new FuseReorderHandle();
            // No column is set, so the handle sits in column 0, the default.
            header.Children.Add(handle);
            var enabled = new System.Windows.Controls.CheckBox { IsChecked = section.Enabled, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(14, 0, 14, 0), ToolTip = LocalizationService.Get("Afficher cette section"), Style = TryFindResource("FuseSettingsToggle") as System.Windows.Style };
            // The toggle writes directly into the section object held in _editedHomeSections, so
            // enabling or disabling needs no rebuild.
            enabled.Checked += (_, _) => section.Enabled = true; enabled.Unchecked += (_, _) => section.Enabled = false;
            System.Windows.Controls.Grid.SetColumn(enabled, 2); header.Children.Add(enabled);
            var title = new System.Windows.Controls.TextBlock { Text = LocalizationService.Get(FusePlayer.Models.HomeSectionSettingsCatalog.Title(section.Id)), FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimary"); System.Windows.Controls.Grid.SetColumn(title, 1); header.Children.Add(title);
            // Expanded state is kept by section id in _expandedHomeSections, so it survives
            // rebuilds and reordering.
            var expand = new System.Windows.Controls.Button { Content = LocalizationService.Get(_expandedHomeSections.Contains(section.Id) ? "Réduire" : "Paramètres"), Padding = new System.Windows.Thickness(8, 4, 8, 4), Style = TryFindResource("FuseSettingsButton") as System.Windows.Style };
            expand.Click += (_, _) => {
                // If Add reports the id as already present, it is removed instead, so one click
                // toggles the section.
                if (!_expandedHomeSections.Add(section.Id)) _expandedHomeSections.Remove(section.Id);
                // Child 0 is the header, and child 1, when present, is the details panel. Its
                // dependencies are disposed before it is removed so they stop reacting.
                if (contents.Children.Count > 1)
                {
                    if (contents.Children[1] is System.Windows.Controls.StackPanel old && _homeDetailDependencies.Remove(old, out var oldDependencies)) oldDependencies.Dispose();
                    contents.Children.RemoveAt(1);
                }
                if (_expandedHomeSections.Contains(section.Id)) BuildHomeSectionDetails(contents, section, enabled);
                expand.Content = LocalizationService.Get(_expandedHomeSections.Contains(section.Id) ? "Réduire" : "Paramètres");
            };
            System.Windows.Controls.Grid.SetColumn(expand, 3); header.Children.Add(expand); contents.Children.Add(header);
            // Sections that were expanded before a rebuild get their details back immediately.
            if (_expandedHomeSections.Contains(section.Id)) BuildHomeSectionDetails(contents, section, enabled);
            _homeEditorRows.Add(tile);
        }
        // After a drop, the section list is rebuilt from the tile Tags in row order. For example,
        // rows tagged B, A, C yield sections B, A, C. ToDictionary needs every section Id to be
        // distinct.
        _homeReorder = new ReorderListDragController<System.Windows.Controls.Border>(this, reorderList, _homeEditorRows,
            () => { var byId = _editedHomeSections.ToDictionary(section => section.Id); _editedHomeSections = _homeEditorRows.Select(row => byId[(string)row.Tag!]).ToList(); NotifyInterfaceOrderChanged(); }, null);
    }

    /// <summary>
    /// Disposes and forgets every tracked detail panel's dependencies. It is used before a rebuild
    /// and on close.
    /// </summary>
    private void DisposeHomeDetailDependencies()
    {
        foreach (var dependencies in _homeDetailDependencies.Values) dependencies.Dispose();
        _homeDetailDependencies.Clear();
    }
}
