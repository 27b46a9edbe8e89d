/*
 * Keeps a normalized draft of the context-menu settings and lets the user edit, for each menu
 * context, the order, visibility and primary flag of its actions. Choosing another context first
 * writes the visible list back into the draft profile, then rebuilds the list for the new context.
 * While lists and combo boxes are being filled, the _populatingContextMenu flag stops change
 * handlers from overwriting the draft. The same part also links settings controls to the
 * conditions that govern them, and builds and validates the display-refresh options from combo-box
 * tags and the custom-delay text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    /// <summary>
    /// Recreated on every populate; after a drag it calls CaptureContextMenuDraft so the new order
    /// reaches the draft.
    /// </summary>
    private ReorderListDragController<ContextMenuActionChoice> _contextMenuDrag;
    /// <summary>
    /// The profile that CaptureContextMenuDraft writes to, so it must still name the old context
    /// when a switch captures.
    /// </summary>
    private ContextMenuContext _editingMenuContext;
    private bool _populatingContextMenu;
    private ComboBox _refreshMode;
    private ComboBox _refreshTarget;
    private ComboBox _refreshMonitor;
    private ComboBox _refreshDelay;
    private TextBox _refreshCustomDelay;
    private CheckBox _refreshRestore;
    /// <summary>
    /// Returned whenever the custom delay text does not parse or falls outside 0 to 30.
    /// </summary>
    private double _lastValidRefreshCustomDelay;

    /// <summary>
    /// Normalizes on every read, so callers always get a normalized result from the draft as it
    /// stands at that moment.
    /// </summary>
    public ContextMenuSettings ContextMenuSettings => ContextMenuCatalog.Normalize(_contextMenuDraft);

    private void InitializeContextMenuEditor(ContextMenuSettings settings)
    {
        _contextMenuDraft = ContextMenuCatalog.Normalize(settings);
        ContextMenuActionsList.ItemsSource = _contextMenuItems;
        // Adding items and setting SelectedIndex raise SelectionChanged, which the flag makes the
        // handler ignore; the first populate is then done directly.
        _populatingContextMenu = true;
        foreach (ContextMenuContext context in Enum.GetValues<ContextMenuContext>())
        {
            ContextMenuContextComboBox.Items.Add(new ComboBoxItem { Content = LocalizationService.Get(ContextMenuCatalog.DisplayName(context)), Tag = context });
        }

        ContextMenuContextComboBox.SelectedIndex = 0;
        _populatingContextMenu = false;
        PopulateContextMenuEditor(ContextMenuContext.Film);
        Closed += (_, _) => _contextMenuDrag?.Dispose();
    }

    private void PopulateContextMenuEditor(ContextMenuContext context)
    {
        // The old controller is released before a new one is attached to the same list and
        // collection.
        _contextMenuDrag?.Dispose();
        _populatingContextMenu = true;
        _editingMenuContext = context;
        _contextMenuItems.Clear();
        // ToDictionary throws on duplicate ids, and the indexer below throws if a draft action has
        // no catalog definition for this context; Single throws unless exactly one profile
        // matches.
        var definitions = ContextMenuCatalog.For(context).ToDictionary(item => item.Id);
        foreach (var action in _contextMenuDraft.Profiles.Single(profile => profile.Context == context).Actions.OrderBy(action => action.Order))
        {
            _contextMenuItems.Add(new ContextMenuActionChoice(definitions[action.ActionId], action));
        }

        _contextMenuDrag = new ReorderListDragController<ContextMenuActionChoice>(this, ContextMenuActionsList, _contextMenuItems, CaptureContextMenuDraft);
        _populatingContextMenu = false;
    }

    private static bool IsContextMenuToggle(DependencyObject source)
    {
        while (source is not null)
        {
            if (source is CheckBox) return true;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private void CaptureContextMenuDraft()
    {
        if (_populatingContextMenu) return;
        // Stores rows in their displayed order, with Order set to the row index (the third row
        // gets 2); actions that cannot be hidden are always stored as visible.
        _contextMenuDraft.Profiles.Single(profile => profile.Context == _editingMenuContext).Actions = _contextMenuItems.Select((item, index) => new ContextMenuActionSettings
        {
            ActionId = item.Id,
            Order = index,
            IsVisible = !item.CanHide || item.IsVisible,
            IsPrimary = item.IsPrimary
        }).ToList();
    }

    private void ContextMenuContext_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Captures before populating, because _editingMenuContext still names the previous context
        // at this point.
        if (_populatingContextMenu || ContextMenuContextComboBox.SelectedItem is not ComboBoxItem { Tag: ContextMenuContext context }) return;
        CaptureContextMenuDraft();
        PopulateContextMenuEditor(context);
    }

    private void ContextMenuActionToggle_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_populatingContextMenu || sender is not CheckBox checkBox || checkBox.DataContext is not ContextMenuActionChoice choice) return;
        // A Tag of "primary" marks the primary checkbox, and any other checkbox controls
        // visibility; an action that cannot be hidden stays visible whatever the box shows.
        if (checkBox.Tag as string == "primary") choice.IsPrimary = checkBox.IsChecked == true;
        else choice.IsVisible = !choice.CanHide || checkBox.IsChecked == true;
        CaptureContextMenuDraft();
    }

    private void ResetContextMenu_OnClick(object sender, RoutedEventArgs e)
    {
        var menuName = LocalizationService.Get(ContextMenuCatalog.DisplayName(_editingMenuContext));
        var confirmation = new ConfirmCloseDialog(
            "Restaurer les valeurs par défaut",
            "Restaurer les valeurs par défaut ?",
            LocalizationService.Format("Menu concerné : {0}", menuName) + "\n\n"
            + LocalizationService.Get("La configuration personnalisée de ce menu trois petits points sera remplacée. L’ordre et la visibilité des actions reviendront aux valeurs par défaut.") + "\n\n"
            + LocalizationService.Get("Cette restauration ne peut pas être annulée. Pour modifier à nouveau le menu, reconfigurez-le manuellement."),
            "Restaurer",
            false,
            true,
            true,
            true);
        // Proceeds only when the dialog result is true and Confirmed is also set.
        if (SecondaryWindowService.ShowDialog(confirmation, this) != true || !confirmation.Confirmed) return;
        var index = _contextMenuDraft.Profiles.FindIndex(profile => profile.Context == _editingMenuContext);
        // Replaces the profile at the same position; if no profile matches, FindIndex returns -1
        // and this indexer throws.
        _contextMenuDraft.Profiles[index] = ContextMenuCatalog.Defaults(_editingMenuContext);
        PopulateContextMenuEditor(_editingMenuContext);
    }

    private void InitializeSettingDependencies(PrimaryApplicationSettingsData settings)
    {
        // Each entry pairs a panel or item with a predicate; the audio and subtitle predicates
        // read the settings object captured here.
        _settingDependencies.Add(CustomFileAssociationPanel, () => FileAssociationsEnabled, FileAssociationsEnabledCheckBox);
        _settingDependencies.Add(NextEpisodeWatchedThresholdControlsPanel, () => MarkEpisodeWatchedOnNextEpisode, MarkEpisodeWatchedOnNextEpisodeCheckBox);
        _settingDependencies.Add(SettingDependencies.Item(AutoSelectPreferredAudioCheckBox), () => !settings.DisableAudioByDefault);
        _settingDependencies.Add(SettingDependencies.Item(PreferredAudioComboBox), () => !settings.DisableAudioByDefault && AutoSelectPreferredAudio, AutoSelectPreferredAudioCheckBox);
        _settingDependencies.Add(SettingDependencies.Item(AutoSelectPreferredSubtitleCheckBox), () => !settings.DisableSubtitlesByDefault);
        _settingDependencies.Add(SettingDependencies.Item(PreferredSubtitleComboBox), () => !settings.DisableSubtitlesByDefault && AutoSelectPreferredSubtitle, AutoSelectPreferredSubtitleCheckBox);
        _settingDependencies.Add(SettingDependencies.Item(AlwaysPrioritizeForcedSubtitlesCheckBox), () => !settings.DisableSubtitlesByDefault);
        _settingDependencies.Add(SettingDependencies.Item(PreferredForcedSubtitleComboBox), () => !settings.DisableSubtitlesByDefault && AlwaysPrioritizeForcedSubtitles, AlwaysPrioritizeForcedSubtitlesCheckBox);
        Closed += (_, _) => _settingDependencies.Dispose();
    }

    public DisplayRefreshSettings DisplayRefreshSettings
    {
        get
        {
            // With no selection, mode falls back to Disabled, target to CurrentScreen, and display
            // id and name to empty strings.
            var settings = new DisplayRefreshSettings
            {
                Mode = (_refreshMode.SelectedItem as ComboBoxItem)?.Tag is DisplayRefreshMode mode ? mode : DisplayRefreshMode.Disabled,
                Target = (_refreshTarget.SelectedItem as ComboBoxItem)?.Tag is DisplayRefreshTarget target ? target : DisplayRefreshTarget.CurrentScreen,
                DisplayId = (_refreshMonitor.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty,
                DisplayName = (_refreshMonitor.SelectedItem as ComboBoxItem is { } monitor ? monitor.ReadLocalValue(DataContextProperty) as string ?? monitor.Content as string : null) ?? string.Empty,
                DelaySeconds = ReadDisplayRefreshDelay(),
                CustomDelaySeconds = ReadCustomDisplayRefreshDelay(),
                RestoreAfterPlayback = _refreshRestore.IsChecked == true
            };
            // The caller receives ValidatedCopy's result, not the object built above.
            return settings.ValidatedCopy();
        }
    }

    /// <summary>
    /// A preset item carries its seconds as a double Tag; any other selection uses the custom text.
    /// </summary>
    private double ReadDisplayRefreshDelay()
        => _refreshDelay.SelectedItem is ComboBoxItem { Tag: double seconds } ? seconds : ReadCustomDisplayRefreshDelay();

    /// <summary>
    /// Commas become dots so "1,5" parses as 1.5 under the invariant culture; NaN, infinities and
    /// values outside 0 to 30 return the last valid value.
    /// </summary>
    private double ReadCustomDisplayRefreshDelay()
        => double.TryParse(_refreshCustomDelay.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds is >= 0 and <= 30
            ? seconds : _lastValidRefreshCustomDelay;

    private bool ValidateDisplayRefreshSettings()
    {
        // A Disabled mode or a preset delay makes the custom text irrelevant, so the check passes.
        if ((_refreshMode.SelectedItem as ComboBoxItem)?.Tag is DisplayRefreshMode { } mode && mode == DisplayRefreshMode.Disabled
            || (_refreshDelay.SelectedItem as ComboBoxItem)?.Tag is double)
            return true;
        // Uses the same parse and range rules as ReadCustomDisplayRefreshDelay, but reports
        // failure here instead of falling back.
        if (double.TryParse(_refreshCustomDelay.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)
            && double.IsFinite(seconds) && seconds is >= 0 and <= 30)
            return true;
        // For input such as "45" a warning is shown and false is returned, so the caller can stop
        // before saving.
        QuabenorMessageBox.Show(this, "Le délai doit être compris entre 0 et 30 secondes.", "Fréquence de l’écran",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
