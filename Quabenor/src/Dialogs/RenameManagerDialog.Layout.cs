/*
 * Builds the rename dialog's interface in code, as a four-row grid. The rows hold a heading with
 * the live result, a scrolling row of option tabs, a workspace where the preview and an option
 * panel sit in the same cell, and a footer with the summary and actions. The local OptionPage
 * registers each page and its tab in _optionViews and _optionTabs. OpenOptions and CloseOptions
 * use those tables to swap the two surfaces, and RefreshOptionIndicators repaints every tab from
 * the toggles and fields. BuildLayout fills shared fields such as _scope, _liveResult and the
 * _text boxes, and returns the save, delete and auto-number buttons for the caller to wire. Resize
 * handlers restack the heading and footer when width runs short, and Escape closes the open panel
 * or the window.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Controls;
using FusePlayer.Services;
 
namespace FusePlayer.Dialogs;
 
/// <summary>
/// Renommage de fichiers ou de dossiers.
/// </summary>
internal sealed partial class RenameManagerDialog : Window
{
    (Button Save, Button Delete, Button AutoNumber) BuildLayout(
        string contextTitle,
        bool foldersOnly,
        MediaRenamePreset initialPreset)
    {
        // Row 0 holds the heading, row 1 the navigation tabs, row 2 the workspace and row 3 the
        // footer; only the workspace row is star-sized, so it takes all remaining height.
        var layout = new Grid { Margin = new Thickness(16, 10, 16, 12) };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SecondaryWindowFrame.Attach(this, layout);
 
        var heading = new StackPanel { Margin = new Thickness(0, 2, 0, 12) };
        var title = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(contextTitle) ? L("Renommer les fichiers") : contextTitle,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = contextTitle
        };
        title.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTitle");
        heading.Children.Add(title);
        _scope.FontSize = 12;
        _scope.Margin = new Thickness(0, 5, 0, 0);
        _scope.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        heading.Children.Add(_scope);
 
        var headingRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The 1 : 1.25 star ratio gives the result column about 56% of the width in wide mode; the
        // second row stays empty until LayoutHeadingActions moves the result into it.
        headingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        headingRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        headingRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        headingRow.Children.Add(heading);
 
        var result = new StackPanel { Margin = new Thickness(18, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        var resultLabel = Label("Résultat", 12);
        resultLabel.HorizontalAlignment = HorizontalAlignment.Right;
        resultLabel.Margin = new Thickness(0, 0, 0, 4);
        result.Children.Add(resultLabel);
        _liveResult.FontSize = 14;
        _liveResult.FontWeight = FontWeights.SemiBold;
        _liveResult.TextAlignment = TextAlignment.Right;
        // Polite lets screen readers announce each new result without interrupting what they are
        // reading.
        AutomationProperties.SetLiveSetting(_liveResult, AutomationLiveSetting.Polite);
        // MaxHeight caps a long result at 70 px with a vertical scroll bar, and the disabled
        // horizontal bar holds the text to the viewport width.
        result.Children.Add(new ScrollViewer
        {
            Content = _liveResult,
            MaxHeight = 70,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Grid.SetColumn(result, 1);
        headingRow.Children.Add(result);
        layout.Children.Add(headingRow);
        // The column set above already matches the wide arrangement; this handler recomputes the
        // placement on every resize of the row.
        headingRow.SizeChanged += (_, _) => LayoutHeadingActions(headingRow, heading, result);
 
        var navigation = new StackPanel { Orientation = Orientation.Horizontal };
        var navigationScroll = new ScrollViewer
        {
            Content = navigation,
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false
        };
        Grid.SetRow(navigationScroll, 1);
        layout.Children.Add(navigationScroll);
 
        var workspace = new Grid();
        Grid.SetRow(workspace, 2);
        layout.Children.Add(workspace);
 
        // The preview and the option surface share the single cell of the workspace, so the option
        // surface can overlay the preview at the same size.
        workspace.Children.Add(_previewSurface);
        _previewSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _previewSurface.RowDefinitions.Add(new RowDefinition());
        _previewSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
 
        // En-tête compact, placé au même niveau que l’aperçu.
        var previewChrome = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The 440 px cap makes the season selector and the two selection buttons wrap onto further
        // lines instead of squeezing the preview title.
        var scopeTools = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 440 };
        var selectAll = CompactButton("Tout sélectionner");
        var selectNone = CompactButton("Aucun");
        // The chained assignment gives both buttons top alignment, so they line up when the panel
        // wraps.
        selectAll.VerticalAlignment = selectNone.VerticalAlignment = VerticalAlignment.Top;
        selectAll.Click += delegate { SelectAll(true); };
        selectNone.Click += delegate { SelectAll(false); };
        scopeTools.Children.Add(BuildSeasonSelector());
        scopeTools.Children.Add(selectAll);
        scopeTools.Children.Add(selectNone);
        DockPanel.SetDock(scopeTools, Dock.Right);
        previewChrome.Children.Add(scopeTools);
 
        var previewTitle = new StackPanel();
        _previewHeader.Text = L("Avant / Après");
        _previewHeader.FontSize = 15;
        _previewHeader.FontWeight = FontWeights.SemiBold;
        previewTitle.Children.Add(_previewHeader);
        _location.FontSize = 12;
        _location.Margin = new Thickness(0,5,0,0);
        _location.TextWrapping = TextWrapping.Wrap;
        _location.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        previewTitle.Children.Add(_location);
        previewChrome.Children.Add(previewTitle);
        _previewSurface.Children.Add(previewChrome);
        ConfigureGrid();
        // The grid goes in the star row between the header and the details expander, so it takes
        // all the height the preview has.
        Grid.SetRow(_grid, 1);
        _previewSurface.Children.Add(_grid);
        // The details panel starts collapsed, and its content scrolls past 220 px, so opening it
        // cannot push the grid out of view.
        var details = new Expander
        {
            Header = L("Fichier sélectionné · noms et chemins"),
            Content = new ScrollViewer
            {
                Content = BuildDetail(),
                MaxHeight = 220,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            },
            IsExpanded = false,
            Margin = new Thickness(0, 8, 0, 0)
        };
        details.SetResourceReference(FrameworkElement.StyleProperty, "FuseExpander");
        Grid.SetRow(details, 2);
        _previewSurface.Children.Add(details);
 
        // Le détail occupe l’espace central par surcouche ; la sélection, le titre et la barre
        // de navigation restent visibles et conservent le même emplacement.
        _optionSurface.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogSurface");
        // The option surface starts collapsed; ZIndex 1 draws it above the preview whenever
        // OpenOptions makes it visible.
        _optionSurface.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(_optionSurface, 1);
        workspace.Children.Add(_optionSurface);
        var optionGrid = new Grid { Margin = new Thickness(12) };
        optionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        optionGrid.RowDefinitions.Add(new RowDefinition());
        _optionSurface.Child = optionGrid;
 
        var optionHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var backToPreview = CompactButton("Voir l’aperçu", "\uE711");
        // Passing true returns focus to the tab of the page that was open, since CloseOptions
        // reads that key before clearing it.
        backToPreview.Click += delegate { CloseOptions(true); };
        DockPanel.SetDock(backToPreview, Dock.Right);
        optionHeader.Children.Add(backToPreview);
        var optionTitleStack = new StackPanel();
        _optionTitle.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTitle");
        optionTitleStack.Children.Add(_optionTitle);
        _optionHint.Text = L("Les réglages sont conservés à la fermeture du panneau.");
        _optionHint.FontSize = 12;
        _optionHint.Margin = new Thickness(0,4,0,0);
        _optionHint.TextWrapping = TextWrapping.Wrap;
        _optionHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        optionTitleStack.Children.Add(_optionHint);
        optionHeader.Children.Add(optionTitleStack);
        optionGrid.Children.Add(optionHeader);
 
        var optionScroll = new ScrollViewer
        {
            Content = _optionContent,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(4, 0, 12, 8), CanContentScroll = false
        };
        Grid.SetRow(optionScroll, 1);
        optionGrid.Children.Add(optionScroll);
 
        // Pages are created in this order, and so are their tabs in the navigation row; the guide
        // button is appended after all of them.
        var names = OptionPage("names", "Nom et modèle", true);
        Toggle(names, "template", "Utiliser un modèle", true);
        ConfigureCombo(_preset);
        Field(names, "Modèle enregistré", _preset);
        // In folder mode the pattern starts as {Titre}; otherwise it starts from _filePattern.
        Text(names, "pattern", "Format du nom", foldersOnly ? "{Titre}" : _filePattern);
        // The box that Text registered under "pattern" is read back from _text; a NaN height means
        // auto, so the box grows with wrapped text from 38 to 76 px and scrolls beyond that.
        _text["pattern"].Height = double.NaN;
        _text["pattern"].MinHeight = 38;
        _text["pattern"].MaxHeight = 76;
        _text["pattern"].TextWrapping = TextWrapping.Wrap;
        _text["pattern"].VerticalContentAlignment = VerticalAlignment.Center;
        _text["pattern"].VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // A monospaced font keeps the braces and placeholders of the pattern easy to read.
        _text["pattern"].FontFamily = new FontFamily("Consolas");
        AddTextTemplate(names, "pattern", initialPreset);
        Hint(names, "Ce format construit les noms. Le nom utilisé pour enregistrer le modèle " +
            "ne sera jamais ajouté aux fichiers.");
        var extras = Disclosure(names, "Préfixe, suffixe et enregistrement");
        // Two uniform columns put the prefix and suffix fields side by side at equal width.
        var affix = new UniformGrid { Columns = 2 };
        extras.Children.Add(affix);
        Text(affix, "prefix", "Préfixe", "");
        Text(affix, "suffix", "Suffixe", "");
        var presetActions = Wrap();
        extras.Children.Add(presetActions);
        // These two buttons get no handlers here; they are returned to the caller, which wires
        // them.
        var save = Button("Enregistrer le modèle…");
        var delete = Button("Supprimer le modèle");
        presetActions.Children.Add(save);
        presetActions.Children.Add(delete);
 
        var number = OptionPage("number", "Numérotation", true);
        Toggle(number, "number", "Numéroter les fichiers", false);
        var numberRow = Wrap();
        number.Children.Add(numberRow);
        // Start, step and digits default to 1, 1 and 2.
        Number(numberRow, "start", "Départ", 1);
        Number(numberRow, "step", "Incrément", 1);
        Number(numberRow, "digits", "Chiffres (1–12)", 2);
        AddNumberingFormat(number);
        Toggle(number, "reset", "Recommencer par dossier", true);
        ConfigureCombo(_order, "Ordre de sélection",
            "Nom naturel croissant", "Nom naturel décroissant");
        Field(number, "Ordre avant numérotation", _order);
        Hint(number, "Les fichiers exclus ne prennent aucun numéro. La colonne N° indique " +
            "l’ordre de traitement.");
 
        var replacement = OptionPage("replace", "Remplacement", true);
        Toggle(replacement, "replace", "Rechercher et remplacer", false);
        Text(replacement, "find", "Rechercher (sensible à la casse)", "");
        Text(replacement, "replacement", "Remplacer par", "");
        Toggle(replacement, "regex", "Expression régulière (Regex)", false);
        Hint(replacement, "S’applique au nom sans extension, avant la numérotation. Une " +
            "expression trop coûteuse est interrompue.");
 
        var deletion = OptionPage("delete", "Suppression", true);
        Toggle(deletion, "delete", "Supprimer des caractères", false);
        ConfigureCombo(_deleteMode, "À une position", "Avant le premier marqueur", "Après le premier marqueur");
        Field(deletion, "Méthode", _deleteMode);
        var deleteRow = Wrap();
        deletion.Children.Add(deleteRow);
        Number(deleteRow, "deletePosition", "Position (base 0)", 0);
        Number(deleteRow, "deleteCount", "Nombre à retirer", 1);
        Toggle(deletion, "deleteEnd", "Depuis la fin", false);
        Text(deletion, "marker", "Marqueur", "");
        Hint(deletion, "Retire le nombre indiqué de caractères, à la position choisie ou juste " +
            "avant/après le premier marqueur. Aucun fichier n’est supprimé.");
 
        var move = OptionPage("move", "Déplacement", true);
        Toggle(move, "move", "Déplacer des caractères", false);
        var moveRow = Wrap();
        move.Children.Add(moveRow);
        Number(moveRow, "moveFrom", "Position source (base 0)", 0);
        Number(moveRow, "moveCount", "Nombre à déplacer", 1);
        Number(moveRow, "moveTo", "Position cible après retrait", 0);
        Toggle(move, "moveFromEnd", "Source depuis la fin", false);
        Toggle(move, "moveToEnd", "Cible depuis la fin", false);
        Hint(move, "Déplace une partie du nom, pas le fichier sur le disque. Pour changer de " +
            "dossier : Paramètres › Fichiers et emplacement.");
 
        // The settings page has no indicator dot, and RefreshOptionIndicators never marks it
        // active.
        var settings = OptionPage("settings", "Paramètres", false);
        var files = Disclosure(settings, "Fichiers et emplacement", expanded: true);
        // The folder toggle starts on exactly when the dialog was opened for folders only.
        Toggle(files, "folders", "Renommer les dossiers", foldersOnly);
        Hint(files, "Mode distinct : les dossiers et leur contenu sont présentés séparément " +
            "des fichiers.");
        Toggle(files, "subtitles", "Sous-titres associés", false);
        Hint(files, "Chaque sous-titre concerné apparaît dans l’aperçu, avec son propre nom " +
            "et son chemin.");
        Toggle(files, "keep", "Conserver le dossier actuel", true);
        // The browse button is added before the root field, so when it is docked right, the field
        // added after it takes the remaining width.
        _browse.Margin = new Thickness(0,4,0,0);
        DockPanel.SetDock(_browse, Dock.Right);
        _destinationEditor.Children.Add(_browse);
        Text(_destinationEditor, "root", "Dossier de destination (facultatif)", "");
        files.Children.Add(_destinationEditor);
        Hint(files, "Par défaut, seul le nom change. Les dossiers présents dans le modèle " +
            "sont ignorés tant que le dossier actuel est conservé.");
        var analysis = Disclosure(settings, "Simulation et validation");
        Toggle(analysis, "simulation", "Simulation uniquement", false);
        Hint(analysis, "Prépare et vérifie le plan sans effectuer les renommages.");
        // Like save and delete, this button is returned to the caller unwired.
        var autoNumber = Button("Résoudre par suffixe");
        analysis.Children.Add(autoNumber);
        Hint(analysis, "Propose un suffixe aux noms en conflit. Vérifiez le résultat dans l’aperçu avant de confirmer.");
        analysis.Children.Add(_preview);

        // Added after every OptionPage call, so the guide button is always last in the tab row.
        _guideButton = CompactButton("Guide des modèles", "\uE736");
        _guideButton.ToolTip = L("Comprendre et personnaliser les modèles");
        _guideButton.Click += delegate { OpenTemplateGuide(); };
        navigation.Children.Add(_guideButton);

        // The footer's second row stays empty until LayoutFooterActions moves the buttons into it.
        var footer = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(footer, 3);
        layout.Children.Add(footer);
        _summary.FontSize = 12;
        _summary.Margin = new Thickness(0, 4, 12, 0);
        // Polite makes screen readers announce summary changes without cutting off current speech.
        AutomationProperties.SetLiveSetting(_summary, AutomationLiveSetting.Polite);
        footer.Children.Add(_summary);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = Button("Annuler");
        cancel.IsCancel = true;
        cancel.Click += delegate { Close(); };
        actions.Children.Add(cancel);
        actions.Children.Add(_apply);
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        footer.SizeChanged += delegate { LayoutFooterActions(footer, actions); };

        // Escape is marked handled in every case. With a panel open, "before" records whether that
        // panel was the season picker. CloseOptions restores focus only if _activeOption reads
        // null after CloseSeasonPicker and the panel was not the season picker. With no panel
        // open, Escape closes the window.
        PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                e.Handled = true;
                if (_activeOption != null) {
                    int before = _activeOption == "seasons" ? 1 : 0;
                    CloseSeasonPicker(restoreFocus: true);
                    CloseOptions(restoreFocus: _activeOption == null && before == 0);
                } else {
                    Close();
                }
            }
        };
        // The layout is complete at this point; the local function below is called by the
        // page-building steps above.
        return (save, delete, autoNumber);

        // Each option page has its tab in the navigation row. The page starts collapsed; a click
        // on its tab opens it over the preview, and a second click goes back to the preview. With
        // an indicator, a dot beside the caption shows that the option is active.
        StackPanel OptionPage(string key, string caption, bool indicator)
        {
            var page = new StackPanel { Visibility = Visibility.Collapsed };
            // Pages are keyed by name; a repeated key would replace the table entries while adding
            // a second page to _optionContent.
            _optionViews[key] = page;
            _optionContent.Children.Add(page);
            var label = new TextBlock { Text = L(caption), VerticalAlignment = VerticalAlignment.Center };
            TextBlock? dot = null;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(label);
            if (indicator)
            {
                // The dot starts Hidden rather than Collapsed, so it keeps its space and the tab's
                // width does not change when the option turns on or off.
                dot = new TextBlock { Text = "●", FontSize = 9, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Hidden };
                dot.SetResourceReference(TextBlock.ForegroundProperty, "IconAccentBrush");
                content.Children.Add(dot);
            }
            var tab = CompactButton(caption);
            // The label and dot replace the caption that CompactButton set as content, but the
            // automation name set there stays in place.
            tab.Content = content;
            tab.Click += delegate
            {
                // Clicking the tab of the page already open goes back to the preview; clicking any
                // other tab switches to that page.
                if (_activeOption == key) CloseOptions(true);
                else OpenOptions(key);
            };
            navigation.Children.Add(tab);
            // The tab record keeps the button, label, dot and unlocalized caption, so
            // RefreshOptionIndicators can restyle and re-label the tab later.
            _optionTabs[key] = new OptionTab(tab, label, dot, caption);
            return page;
        }
    }

    /// <summary>
    /// Below 760 px the result goes under the heading, across the row; wider, it sits beside it.
    /// </summary>
    static void LayoutHeadingActions(Grid row, FrameworkElement heading, FrameworkElement result)
    {
        // For example, at 700 px the result moves to row 1, column 0, spanning both columns with
        // no left margin; at 900 px it returns to row 0, column 1 with an 18 px left margin.
        bool narrow = row.ActualWidth < 760;
        Grid.SetRow(result, narrow ? 1 : 0);
        Grid.SetColumn(result, narrow ? 0 : 1);
        Grid.SetColumnSpan(result, narrow ? 2 : 1);
        Grid.SetColumnSpan(heading, narrow ? 2 : 1);
        result.Margin = narrow ? new Thickness(0, 0, 0, 8) : new Thickness(18, 0, 0, 8);
    }

    /// <summary>
    /// When the summary would be left less than 240 px beside the buttons, the buttons move to a
    /// second line, on the right.
    /// </summary>
    static void LayoutFooterActions(Grid footer, FrameworkElement actions)
    {
        // An unbounded measure gives the buttons' natural width, whatever column or row they
        // currently occupy.
        actions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // For example, a 600 px footer with 300 px of buttons leaves 300 px, so they stay beside
        // the summary; at 500 px only 200 px remains, so they drop to row 1.
        bool narrow = footer.ActualWidth - actions.DesiredSize.Width < 240;
        Grid.SetRow(actions, narrow ? 1 : 0);
        Grid.SetColumn(actions, narrow ? 0 : 1);
        Grid.SetColumnSpan(actions, narrow ? 2 : 1);
        actions.Margin = narrow ? new Thickness(0, 8, 0, 0) : new Thickness(0);
    }
 
    static Button CompactButton(string caption, string glyph = null) {
        var button = Button(caption);
        // Zero minimum width lets a compact button shrink to its caption, and the 36 px minimum
        // height keeps every compact button the same height.
        button.MinWidth = 0;
        button.MinHeight = 36;
        button.FontSize = 12;
        button.Padding = new Thickness(9, 6, 9, 6);
        button.Margin = new Thickness(0, 0, 4, 0);
        // The accessible name is set from the caption because the icon-plus-text content below is
        // not a plain string; for option tabs, RefreshOptionIndicators later overwrites this name.
        AutomationProperties.SetName(button, L(caption));
        if (glyph != null) {
            // With a glyph, the content becomes an icon from the Segoe MDL2 Assets font followed
            // by the localized caption; without one, the content from Button is left as is.
            button.Content = new StackPanel {
                Orientation = Orientation.Horizontal,
                Children = {
                    new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 15, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = L(caption), VerticalAlignment = VerticalAlignment.Center } } };
        }
        return button;
    }
 
    static void Hint(Panel panel, string text) {
        // Hints use the same 12 px label style, with a larger bottom margin that separates them
        // from the next control.
        var hint = Label(text, 12);
        hint.Margin = new Thickness(0, 3, 12, 10);
        panel.Children.Add(hint);
    }

    /// <summary>
    /// Returns the expander's body rather than the expander itself, so callers add their controls
    /// straight into the section.
    /// </summary>
    static StackPanel Disclosure(Panel parent, string caption, bool expanded = false) {
        var body = new StackPanel { Margin = new Thickness(8, 7, 0, 12) };
        var disclosure = new Expander {
            Header = L(caption), Content = body, IsExpanded = expanded,
            Margin = new Thickness(0, 4, 0, 10)
        };
        disclosure.SetResourceReference(FrameworkElement.StyleProperty, "FuseExpander");
        parent.Children.Add(disclosure);
        return body;
    }

    void OpenOptions(string key) {
        // Closing the season picker first, without moving focus, keeps only one overlay open at a
        // time.
        CloseSeasonPicker(restoreFocus: false);
        _activeOption = key;
        foreach (var item in _optionViews) {
            // Only the page matching the key is shown; an unknown key shows no page, and the
            // lookup in _optionTabs below then throws.
            item.Value.Visibility = item.Key == key ? Visibility.Visible : Visibility.Collapsed;
        }
        _optionTitle.Text = L(_optionTabs[key].Caption);
        // The preview is Hidden rather than Collapsed, so it keeps its layout size and the overlay
        // covers the same area.
        _previewSurface.Visibility = Visibility.Hidden;
        _optionSurface.Visibility = Visibility.Visible;
        RefreshOptionIndicators();
        UpdateSummary();
    }

    void CloseOptions(bool restoreFocus = false) {
        // The key is saved before it is cleared, because the focus step at the end needs to know
        // which tab to focus.
        string reopen = _activeOption;
        _activeOption = null;
        _optionSurface.Visibility = Visibility.Collapsed;
        _previewSurface.Visibility = Visibility.Visible;
        RefreshOptionIndicators();
        UpdateSummary();
        // Focus goes back only if a page was actually open; otherwise reopen is null and focus
        // stays where it is.
        if (restoreFocus && reopen != null) _optionTabs[reopen].Button.Focus();
    }

    void RefreshOptionIndicators() {
        // Nothing is painted while _initializing is set, so tabs keep their initial look until it
        // is cleared.
        if (_initializing) return;
        foreach (var item in _optionTabs) {
            string key = item.Key;
            OptionTab tab = item.Value;
            // The names tab is active when the template toggle is on or the prefix or suffix is
            // not empty; for example, template off with prefix "x" still counts as active. The
            // number, replace, delete and move tabs follow their own toggle, and any other key,
            // such as settings, is never active.
            bool active = key == "names" ? On("template") || Value("prefix").Length > 0 ||
                    Value("suffix").Length > 0
                : key == "number" || key == "replace" || key == "delete" || key == "move" ? On(key)
                : false;
            tab.Label.SetResourceReference(TextBlock.ForegroundProperty, active ? "IconAccentBrush" : "TextSecondary");
            if (tab.Dot != null) tab.Dot.Visibility = active ? Visibility.Visible : Visibility.Hidden;
            // The accent border marks the tab whose page is open, which can differ from the active
            // dot.
            tab.Button.SetResourceReference(Control.BorderBrushProperty, _activeOption == key ? "IconAccentBrush"
                : "ButtonSecondaryBorder");
            // The accessible name and tooltip are rebuilt on each refresh, so they report both the
            // option state and what a click will do next.
            AutomationProperties.SetName(tab.Button,
                L(tab.Caption) + (active ? " · " + L("Option active") : ""));
            tab.Button.ToolTip = L(tab.Caption) + " — " + L(_activeOption == key
                ? "Cliquer à nouveau pour voir l’aperçu" : "Afficher les réglages");
        }
    }
}
