/*
 * Edits which action sits in each of the four corners of a media card, with a mock card showing
 * the chosen icons. InitializeCardQuickActionEditor builds one QuickActionSlot per corner, pairing
 * a combo with a preview button, and QuickActionSelectionChanged keeps actions from repeating
 * across corners. CardQuickActions reads the slots back into settings and falls back to
 * _quickActionsLastValid whenever the selection-mode or context-menu action is missing.
 * ValidateCardQuickActionEditor enforces those same rules with a message box.
 * _populatingQuickActions marks selection changes made by code so the handler ignores them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    /// <summary>
    /// Slot indexes 0 to 3 are read as TopLeft, TopRight, BottomLeft and BottomRight, which matches
    /// the slots only while CardQuickActionCatalog.Corners yields the corners in that order.
    /// </summary>
    public CardQuickActionSettings CardQuickActions
    {
        get
        {
            // A layout without exactly four slots, or lacking either required action, is not
            // turned into settings. A clone of the last valid layout is returned instead, so a
            // half-edited layout reads back as the previous complete one.
            if (_quickActionSlots.Count != 4
                || !_quickActionSlots.Any(slot => slot.Id == "SelectionMode")
                || !_quickActionSlots.Any(slot => slot.Id == "ContextMenu"))
            {
                return _quickActionsLastValid.Clone();
            }

            // The settings built from the slots go through CardQuickActionCatalog.Normalize with
            // Version set to 2.
            return CardQuickActionCatalog.Normalize(new CardQuickActionSettings
            {
                Version = 2,
                TopLeft = _quickActionSlots[0].Id,
                TopRight = _quickActionSlots[1].Id,
                BottomLeft = _quickActionSlots[2].Id,
                BottomRight = _quickActionSlots[3].Id
            });
        }
    }

    private bool ValidateCardQuickActionEditor()
    {
        // An empty id means the corner is left empty, and empty corners may repeat freely.
        var ids = _quickActionSlots.Select(slot => slot.Id).ToArray();
        // Example: ids [SelectionMode, empty, empty, ContextMenu] pass both checks, while
        // [SelectionMode, SelectionMode, ContextMenu, empty] fails here on the repeat.
        var repeated = ids.Where(id => id.Length > 0)
            .GroupBy(id => id)
            .Any(group => group.Count() > 1);
        if (repeated)
        {
            QuabenorMessageBox.Show(this,
                "Choisissez des actions différentes, ou Aucune pour laisser un coin vide.",
                "Actions rapides des cartes",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        // Both required actions must appear somewhere, but any corner will do.
        var selectionPreserved = ids.Contains("SelectionMode");
        var menuPreserved = ids.Contains("ContextMenu");
        if (selectionPreserved && menuPreserved) return true;

        QuabenorMessageBox.Show(this,
            "Mode sélection et Trois petits points doivent chacun être affectés à un coin. Vous pouvez changer leur position, mais pas les supprimer.",
            "Actions rapides des cartes",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private void InitializeCardQuickActionEditor(CardQuickActionSettings settings)
    {
        // The incoming settings are normalized first, and that result becomes the initial fallback
        // for CardQuickActions.
        var normalized = CardQuickActionCatalog.Normalize(settings);
        _quickActionsLastValid = normalized.Clone();
        // The grid has a fixed 230-pixel preview column beside a star-sized editor column; the
        // second row is used only by the narrow layout.
        var layout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(230) },
                new ColumnDefinition()
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        // The preview is a 200 by 260 mock card, and the corner buttons added below are laid over
        // it.
        var preview = new Grid
        {
            Width = 200,
            Height = 260
        };
        preview.SetResourceReference(Panel.BackgroundProperty, "SurfacePrimaryShade005");
        var placeholder = new TextBlock
        {
            Text = LocalizationService.Get("Carte média"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(38)
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        preview.Children.Add(placeholder);
        var previewBorder = new Border
        {
            Child = preview,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 20, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        previewBorder.SetResourceReference(Border.BorderBrushProperty, "BorderDefault");
        ThemeService.BindCorner(previewBorder, "ControlCornerRadius");
        layout.Children.Add(previewBorder);

        var editor = new StackPanel();
        Grid.SetColumn(editor, 1);
        layout.Children.Add(editor);
        // At 660 pixels or more the preview and editor sit side by side. Narrower, the second
        // column collapses to zero and the editor moves to row 1, spanning both columns under a
        // centered preview. Example: at 600 pixels, column 0 becomes star-sized and the editor
        // stacks below the card.
        layout.SizeChanged += (_, _) =>
        {
            var wide = layout.ActualWidth >= 660;
            layout.ColumnDefinitions[0].Width = wide ? new GridLength(230) : new GridLength(1, GridUnitType.Star);
            layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(editor, wide ? 1 : 0);
            Grid.SetRow(editor, wide ? 0 : 1);
            Grid.SetColumnSpan(editor, wide ? 1 : 2);
            previewBorder.HorizontalAlignment = wide ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Center;
            previewBorder.Margin = wide ? new Thickness(0, 8, 20, 8) : new Thickness(0, 8, 0, 16);
        };

        _quickActionValidation = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Margin = new Thickness(0, 8, 0, 0)
        };
        _quickActionValidation.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
        // The item template is built in code: a horizontal panel holding an icon bound to
        // Choice.Icon and a text bound to Choice.Label.
        var optionTemplate = new System.Windows.DataTemplate(typeof(CardQuickActionCatalog.Choice));
        var optionPanel = new System.Windows.FrameworkElementFactory(typeof(StackPanel));
        optionPanel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        var optionIcon = new System.Windows.FrameworkElementFactory(typeof(FuseActionIcon));
        optionIcon.SetBinding(FuseActionIcon.IconProperty, new System.Windows.Data.Binding(nameof(CardQuickActionCatalog.Choice.Icon)));
        optionIcon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        optionPanel.AppendChild(optionIcon);
        var optionText = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        optionText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CardQuickActionCatalog.Choice.Label)));
        optionText.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        optionPanel.AppendChild(optionText);
        optionTemplate.VisualTree = optionPanel;
        // The labels are translated once into new Choice copies that all four selectors share. Id
        // is kept so that SelectedValuePath still matches the slot ids.
        var localizedChoices = CardQuickActionCatalog.Choices
            .Select(choice => new CardQuickActionCatalog.Choice(choice.Id, LocalizationService.Get(choice.Label)))
            .ToArray();

        // While this is set, QuickActionSelectionChanged ignores selection events raised during
        // setup.
        _populatingQuickActions = true;
        foreach (var corner in CardQuickActionCatalog.Corners)
        {
            // Each slot starts from the normalized action for its corner.
            var slot = new QuickActionSlot(corner, normalized.ActionAt(corner));
            var selector = new ComboBox
            {
                Style = (Style)FindResource("SettingsComboBox"),
                Width = 230d,
                Height = 38d,
                ItemsSource = localizedChoices,
                ItemTemplate = optionTemplate,
                SelectedValuePath = nameof(CardQuickActionCatalog.Choice.Id),
                SelectedValue = slot.Id
            };
            System.Windows.Automation.AutomationProperties.SetName(selector,
                LocalizationService.Get(CardQuickActionCatalog.CornerLabel(corner)));
            slot.Selector = selector;
            // The preview button is display only: it takes neither focus nor mouse input.
            Button? button = new Button
            {
                Style = (Style)FindResource("LibraryOverlayCircleButton"),
                Width = 28,
                Height = 28,
                Focusable = false,
                IsHitTestVisible = false,
                Content = new FuseActionIcon
                {
                    Icon = CardActionIconCatalog.Resolve(slot.Id, false)
                }
            };
            // CardQuickActionLayout.Anchor places the button in its corner of the preview.
            CardQuickActionLayout.Anchor(button, corner);
            slot.Preview = button;
            preview.Children.Add(button);
            // Slots are appended in Corners order, which is the order CardQuickActions reads them
            // by index.
            _quickActionSlots.Add(slot);

            editor.Children.Add(new SettingItem
            {
                Title = CardQuickActionCatalog.CornerLabel(corner),
                Content = selector
            });
            // The lambda captures the slot, so each selector updates only its own corner.
            selector.SelectionChanged += (_, _) => QuickActionSelectionChanged(slot);
            // Run once here so empty corners start hidden and each preview button gets its
            // accessible name.
            UpdateQuickActionPreview(slot);
        }
        _populatingQuickActions = false;
        editor.Children.Add(_quickActionValidation);
        QuickActionsEditorHost.Child = layout;
    }

    private void QuickActionSelectionChanged(QuickActionSlot slot)
    {
        // Changes made while populating, or with no string value selected, are ignored.
        if (_populatingQuickActions || slot.Selector.SelectedValue is not string id) return;
        // An action already held by another corner is refused. The selector is reset to the slot's
        // current id with the flag set, so the reset does not run this check again, and a hint is
        // shown. To move an action, its old corner must first be set to none.
        if (id.Length > 0 && _quickActionSlots.Any(other => !ReferenceEquals(other, slot) && other.Id == id))
        {
            _populatingQuickActions = true;
            slot.Selector.SelectedValue = slot.Id;
            _populatingQuickActions = false;
            _quickActionValidation.Text = LocalizationService.Get(
                "Cette action occupe déjà un autre coin. Choisissez Aucune dans ce coin pour la déplacer, ou sélectionnez une autre action.");
            return;
        }

        // Only accepted ids reach the slot.
        slot.Id = id;
        // Reading CardQuickActions refreshes the fallback. If the new layout lacks a required
        // action, the getter returns the old fallback, so the stored layout stays the last
        // complete one. Example: setting the SelectionMode corner to none leaves the fallback
        // unchanged until SelectionMode is placed in another corner.
        _quickActionsLastValid = CardQuickActions;
        // A successful change clears any earlier duplicate hint.
        _quickActionValidation.Text = string.Empty;
        UpdateQuickActionPreview(slot);
    }

    private static void UpdateQuickActionPreview(QuickActionSlot slot)
    {
        // An empty id hides the corner button instead of drawing an icon for none.
        slot.Preview.Visibility = slot.Id.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ((FuseActionIcon)slot.Preview.Content).Icon = CardActionIconCatalog.Resolve(slot.Id, false);
        // The preview's accessible name joins the localized corner label and action label with a
        // dash.
        System.Windows.Automation.AutomationProperties.SetName(
            slot.Preview,
            LocalizationService.Get(CardQuickActionCatalog.CornerLabel(slot.Corner)) + " — " +
            LocalizationService.Get(CardQuickActionCatalog.Label(slot.Id)));
    }
}
