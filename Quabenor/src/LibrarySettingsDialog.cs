/*
 * Builds the editor rows for one Home section and writes each control's changes straight into its
 * HomeSectionSettings object. Each editor panel gets a SettingDependencies set that pairs controls
 * with the conditions and trigger controls they depend on. The dialog also filters and tracks the
 * navigation-history retention field, keeping a BigInteger draft that the step buttons and the
 * unit label read. It exposes the edited Home section order and raises an order-changed event
 * whose failures are traced rather than thrown.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog : Window
{
    private void BuildHomeSectionDetails(StackPanel host, HomeSectionSettings section, CheckBox enabled)
    {
        var details = new StackPanel { Margin = new Thickness(28, 10, 0, 2) };
        host.Children.Add(details);
        var dependencies = new SettingDependencies();
        // The dependency set is stored per details panel, and this first entry ties the whole
        // panel to section.Enabled, with the enabled checkbox as its trigger.
        _homeDetailDependencies[details] = dependencies;
        dependencies.Add(details, () => section.Enabled, enabled);
        var count = new TextBox
        {
            Style = TryFindResource("FuseSettingsNumberBox") as Style,
            Text = section.MaxItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        count.TextChanged += (_, _) =>
        {
            // Text that does not parse leaves MaxItems unchanged, and parsed values are clamped,
            // so "0" or "-5" stores 1 and "500" stores 200.
            if (int.TryParse(count.Text, out var value)) section.MaxItems = Math.Clamp(value, 1, 200);
        };
        AddHomeEditorRow(details, "Nombre maximal de cartes", count);
        AddHomeEditorRow(details, "Taille des cartes",
            HomeEditorCombo(["Petite", "Normale", "Grande"], section.CardSize, value => section.CardSize = value));
        // These three section ids get no content-type selector, so their ContentType is left as
        // stored.
        if (section.Id is not ("NextEpisodes" or "SeriesStarted" or "Playlist"))
            AddHomeEditorRow(details, "Contenu", HomeEditorCombo(["Both", "Films", "Séries"], section.ContentType,
                value => section.ContentType = value, value => value is "Both" ? "Films et séries" : value));

        var sourceHost = new StackPanel();
        var totalSources = new CheckBox
        {
            Content = "Toutes les médiathèques",
            IsChecked = section.LibraryKeys.Count == 0,
            Style = TryFindResource("FuseSettingsToggle") as Style
        };
        sourceHost.Children.Add(totalSources);
        var specificLibraries = new StackPanel { Margin = new Thickness(14, 3, 0, 0) };
        // An empty LibraryKeys means "all libraries", so SpecificLibraryKeys remembers the last
        // specific choice. If both lists are empty, every known library id is used.
        var storedSources = section.LibraryKeys.Count > 0 ? section.LibraryKeys : section.SpecificLibraryKeys;
        if (storedSources.Count == 0)
            storedSources = _homeEditorLibraries.Select(library => library.Id).ToList();
        // The collection expression makes a new list, so SpecificLibraryKeys never shares storage
        // with LibraryKeys and the two can be edited separately below.
        section.SpecificLibraryKeys = [.. storedSources];
        foreach (var library in _homeEditorLibraries)
        {
            var item = new CheckBox
            {
                Content = library.Name,
                Tag = library.Id,
                IsChecked = section.SpecificLibraryKeys.Contains(library.Id, StringComparer.OrdinalIgnoreCase),
                Style = TryFindResource("FuseSettingsToggle") as Style
            };
            LocalizationService.SetPreserveUserText(item, true);
            // SpecificLibraryKeys is updated even while "all" is checked, so the choice survives.
            // LibraryKeys changes only when specific sources are active, and the Contains guards
            // stop duplicates when these handlers fire again during the sync below.
            item.Checked += (_, _) =>
            {
                if (!section.SpecificLibraryKeys.Contains(library.Id, StringComparer.OrdinalIgnoreCase))
                    section.SpecificLibraryKeys.Add(library.Id);
                if (totalSources.IsChecked == true) return;
                if (!section.LibraryKeys.Contains(library.Id, StringComparer.OrdinalIgnoreCase))
                    section.LibraryKeys.Add(library.Id);
            };
            item.Unchecked += (_, _) =>
            {
                section.SpecificLibraryKeys.RemoveAll(key => string.Equals(key, library.Id, StringComparison.OrdinalIgnoreCase));
                if (totalSources.IsChecked == true) return;
                section.LibraryKeys.RemoveAll(key => string.Equals(key, library.Id, StringComparison.OrdinalIgnoreCase));
                // Unchecking the last specific library switches back to "all", since an empty
                // LibraryKeys already means every library.
                if (section.LibraryKeys.Count == 0) totalSources.IsChecked = true;
            };
            specificLibraries.Children.Add(item);
        }

        // Only LibraryKeys is cleared; SpecificLibraryKeys is kept so that unchecking "all"
        // restores the earlier selection.
        totalSources.Checked += (_, _) => section.LibraryKeys.Clear();
        totalSources.Unchecked += (_, _) =>
        {
            // If nothing was remembered, every library is selected, so LibraryKeys never starts
            // empty while "all" is unchecked.
            if (section.SpecificLibraryKeys.Count == 0)
                section.SpecificLibraryKeys = [.. _homeEditorLibraries.Select(library => library.Id)];
            section.LibraryKeys = [.. section.SpecificLibraryKeys];
            // Setting IsChecked raises the item handlers, which find their keys already present or
            // already absent.
            foreach (var item in specificLibraries.Children.OfType<CheckBox>())
                item.IsChecked = section.SpecificLibraryKeys.Contains((string)item.Tag, StringComparer.OrdinalIgnoreCase);
        };
        dependencies.Add(specificLibraries, () => totalSources.IsChecked != true, totalSources);
        sourceHost.Children.Add(specificLibraries);
        AddHomeEditorRow(details, "Médiathèques sources", sourceHost);

        var indicativeSort = section.Id == "Playlist" ? new[] { "Ordre de playlist" } : Array.Empty<string>();
        // Builds the sort choices in this order: the fixed entries, the playlist-only entry, then
        // the library sort keys minus the excluded ones. Distinct drops any repeat. "Durée" is
        // left out only when ContentType is "Séries" at the moment the list is built.
        var sortKeys = new[] { "Default", "Alphanumérique", "Dernière lecture" }
            .Concat(indicativeSort)
            .Concat(_librarySortKeys.Where(key =>
                key is not ("Playlists" or "Aucun tri") && !(section.ContentType == "Séries" && key == "Durée")))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var sort = HomeEditorCombo(sortKeys, section.SortCriterion, value => section.SortCriterion = value,
            value => value == "Default" ? "Tri naturel de la section" : value);
        AddHomeEditorRow(details, "Trier par", sort);
        // This condition has no trigger control because a section's Id does not change while it is
        // being edited.
        dependencies.Add(SettingDependencies.Item(sort), () => section.Id != "Random");
        var order = new CheckBox { IsChecked = section.SortDescending, Style = TryFindResource("FuseSettingsToggle") as Style };
        order.Checked += (_, _) => section.SortDescending = true;
        order.Unchecked += (_, _) => section.SortDescending = false;
        AddHomeEditorRow(details, "Sens du tri", order);
        // The direction toggle depends on the sort combo, so choosing "Default" re-evaluates it
        // and makes the direction irrelevant.
        dependencies.Add(SettingDependencies.Item(order), () => section.Id != "Random" && section.SortCriterion != "Default", sort);
        if (section.Id is not ("Unwatched" or "Continue" or "NextEpisodes"))
        {
            var hideWatched = new CheckBox
            {
                IsChecked = section.HideWatched,
                Style = TryFindResource("FuseSettingsToggle") as Style
            };
            hideWatched.Checked += (_, _) => section.HideWatched = true;
            hideWatched.Unchecked += (_, _) => section.HideWatched = false;
            AddHomeEditorRow(details, "Visionnement", hideWatched);
        }

        if (section.Id == "Playlist")
        {
            // The empty key stands for "no playlist". A stored id missing from the current
            // playlists is appended, so the selection is kept and labelled as deleted instead of
            // falling back to the first item.
            var playlistKeys = new[] { "" }.Concat(_homeEditorPlaylists.Select(item => item.Id));
            if (!string.IsNullOrWhiteSpace(section.PlaylistId) && !_homeEditorPlaylists.Any(item => item.Id == section.PlaylistId))
                playlistKeys = playlistKeys.Append(section.PlaylistId);
            AddHomeEditorRow(details, "Playlist choisie", HomeEditorCombo(playlistKeys, section.PlaylistId,
                value => section.PlaylistId = value,
                value => string.IsNullOrEmpty(value) ? "Aucune playlist"
                    : _homeEditorPlaylists.FirstOrDefault(item => item.Id == value)?.Name ?? "Playlist supprimée"));
        }

        // Localization runs after every row exists. Elements marked to preserve user text, such as
        // library names, keep their text.
        LocalizationService.ApplyToElement(details);
    }

    /// <summary>
    /// Each option's raw value is kept in Tag and the optional label function supplies only the
    /// displayed text, so changed always receives the stored value.
    /// </summary>
    private ComboBox HomeEditorCombo(IEnumerable<string> options, string selected, Action<string> changed,
        Func<string, string>? label = null)
    {
        var combo = new ComboBox
        {
            Width = 230,
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = TryFindResource("SettingsComboBox") as Style
        };
        foreach (var option in options)
        {
            var item = new ComboBoxItem { Tag = option, Content = label?.Invoke(option) ?? option };
            // Options that equal a playlist id show user-chosen names, so localization must leave
            // them untouched.
            if (_homeEditorPlaylists.Any(playlist => string.Equals(playlist.Id, option, StringComparison.Ordinal)))
                LocalizationService.SetPreserveUserText(item, true);
            combo.Items.Add(item);
        }
        // If the stored value matches no option, the first item is shown, but the section is not
        // updated. SelectionChanged is attached afterwards, so this first selection never calls
        // changed.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => string.Equals(item.Tag as string, selected, StringComparison.Ordinal))
            ?? combo.Items[0];
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string value) changed(value);
        };
        return combo;
    }

    private static void AddHomeEditorRow(StackPanel host, string label, UIElement control)
    {
        // The label picks the description text, and only the library-source row uses the stacked
        // layout for its multi-control content.
        host.Children.Add(new SettingItem
        {
            Title = label,
            IsStacked = label == "Médiathèques sources",
            Description = label switch
            {
                "Nombre maximal de cartes" => "Limite le nombre de médias affichés dans cette section de l’Accueil.",
                "Taille des cartes" => "Choisit la taille des cartes de cette section.",
                "Contenu" => "Choisit les types de médias inclus dans cette section.",
                "Médiathèques sources" => "Utilise toutes les médiathèques ou seulement celles activées ci-dessous.",
                "Trier par" => "Détermine l’ordre des médias à l’intérieur de la section.",
                "Sens du tri" => "Inverse le sens du critère de tri choisi.",
                "Visionnement" => "Choisit si les médias déjà vus restent visibles.",
                "Playlist choisie" => "Choisit la playlist à afficher dans cette section.",
                _ => string.Empty
            },
            Content = control
        });
    }

    private void InitializeNavigationRetentionEditor()
    {
        var input = NavigationHistoryRetentionDaysTextBox;
        // Stepping up is always allowed, while stepping down stops at zero. A step writes draft
        // plus direction into the text, and TextChanged then updates the draft from that text.
        _ = new QuabenorNumericStepButtons(
            input,
            direction => direction > 0 || _navigationHistoryRetentionDraft > System.Numerics.BigInteger.Zero,
            direction => input.SetCurrentValue(
                TextBox.TextProperty,
                (_navigationHistoryRetentionDraft + direction).ToString(CultureInfo.InvariantCulture)));
    }

    private static bool IsNavigationRetentionInput(TextBox box, string replacement)
    {
        // Checks the text as it would look after the edit: the selection is removed, then the new
        // text is inserted. For "12" with "2" selected, typing "a" gives "1a", which is rejected.
        var text = box.Text.Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, replacement);
        // An empty result passes, because All is true for an empty string, so the field can be
        // cleared.
        return text.All(char.IsAsciiDigit);
    }

    private void NavigationHistoryRetention_OnPreviewTextInput(object sender, TextCompositionEventArgs args)
        => args.Handled = sender is TextBox box && !IsNavigationRetentionInput(box, args.Text);

    private void NavigationHistoryRetention_OnPasting(object sender, DataObjectPastingEventArgs args)
    {
        // Pastes are cancelled unless they carry Unicode text that keeps the field digits-only.
        if (sender is not TextBox box
            || !args.DataObject.GetDataPresent(DataFormats.UnicodeText)
            || args.DataObject.GetData(DataFormats.UnicodeText) is not string replacement
            || !IsNavigationRetentionInput(box, replacement))
            args.CancelCommand();
    }

    private void NavigationHistoryRetention_OnTextChanged(object sender, TextChangedEventArgs args)
    {
        // NumberStyles.None accepts only digits, and BigInteger cannot overflow on long input.
        // Empty or unparsable text keeps the previous draft.
        if (sender is TextBox box && System.Numerics.BigInteger.TryParse(
            box.Text,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value))
        {
            _navigationHistoryRetentionDraft = value;
        }

        // The unit element may not be assigned yet if this handler runs during initialization.
        if (NavigationHistoryRetentionUnit is not null)
        {
            // The singular unit is used only for exactly one day; zero and every other count use
            // the plural.
            NavigationHistoryRetentionUnit.Text = NavigationHistoryRetentionDays == 1
                ? LocalizationService.GetKey("Settings.Units.Day")
                : LocalizationService.GetKey("Settings.Units.Days");
        }
    }

    /// <summary>
    /// When focus leaves, the text is rewritten from the NavigationHistoryRetentionDays value,
    /// replacing what was typed, such as an empty field.
    /// </summary>
    private void NavigationHistoryRetention_OnLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs args)
        => NavigationHistoryRetentionDaysTextBox.Text = NavigationHistoryRetentionDays.ToString(
            CultureInfo.InvariantCulture);

    public event Action? InterfaceOrderChanged;

    /// <summary>
    /// Returns a new array of ids in the current edited order, so callers do not see later
    /// reordering.
    /// </summary>
    public IReadOnlyList<string> HomeSectionOrder => _editedHomeSections.Select(section => section.Id).ToArray();

    private void NotifyInterfaceOrderChanged()
    {
        // A failing subscriber is traced instead of propagating, so a reorder still completes in
        // the dialog.
        try
        {
            InterfaceOrderChanged?.Invoke();
        }
        catch (Exception ex)
        {
            FusePlayer.Services.UiPerformanceTrace.Event("SETTINGS_REORDER_SAVE_FAILED", ex.ToString());
        }
    }
}
