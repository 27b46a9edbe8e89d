/*
 * Edits a nested tree of smart-playlist rule groups in a modal window, working on a deep copy so
 * the caller's tree is untouched until it reads Rules after a confirmed close. The constructor
 * builds a fixed frame: a header with a preset picker, a footer with Cancel/Save and an error
 * line, and a scrolling body. Render rebuilds that body from _working whenever the tree's shape
 * changes, with RenderGroup recursing through groups and RenderRule building one editor row per
 * condition. Editor events write straight into the rule and group objects, and Save closes with
 * true only once SmartPlaylistService.Validate accepts the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

internal sealed class SmartPlaylistRulesDialog : Window
{
    /// <summary>
    /// Each entry is a factory rather than a ready group, so every selection builds fresh rule
    /// objects that the dialog can mutate without changing what the next selection of the same
    /// preset produces. The keys double as localization keys and as RuleChoice keys in the preset
    /// combo.
    /// </summary>
    private static readonly Dictionary<string, Func<SmartPlaylistRuleGroup>> Presets = new(StringComparer.Ordinal)
    {
        ["Non vus"] = () => Group(Rule("WatchState", "Is", "Non vu")),
        ["En cours"] = () => Group(Rule("WatchState", "Is", "En cours")),
        ["Très bien notés"] = () => Group(Rule("TmdbRating", "GreaterOrEqual", "8")),
        ["Films courts"] = () => Group(Rule("Type", "Is", "Film"), Rule("Runtime", "Less", "100")),
        ["Séries terminées"] = () => Group(Rule("Type", "Is", "Série"), Rule("SeriesStatus", "Is", "Ended")),
        ["Ajouts récents"] = () => Group(Rule("Added", "LastDays", "30")),
        ["Animation"] = () => Group(Rule("Genre", "Contains", "Animation")),
        ["Années 1990"] = () => Group(Rule("Year", "Between", "1990", "1999")),
        ["Médias non associés"] = () => Group(Rule("TmdbAssociation", "Is", "False")),
        ["Médias sans affiche"] = () => Group(Rule("Poster", "Is", "False")),
        ["Épisodes non vus d’une série commencée"] = () => Group(Rule("UnwatchedStartedEpisode", "Is", "True"))
    };
    /// <summary>
    /// The tree being edited; the constructor always assigns a non-null group, and presets, group
    /// editors and rule rows all mutate it in place rather than replacing it.
    /// </summary>
    private readonly SmartPlaylistRuleGroup _working;
    /// <summary>
    /// Copies of the service's field descriptors with localized labels, built once; RenderRule
    /// compares a combo's ItemsSource against this exact array reference to tell whether the
    /// placeholder list is showing.
    /// </summary>
    private readonly SmartPlaylistService.Field[] _displayFields;
    private readonly StackPanel _rulesHost = new();
    /// <summary>
    /// Shared message line, cleared and refilled on every Render and filled again when Save fails
    /// validation.
    /// </summary>
    private readonly TextBlock _error = new()
    {
        Foreground = ThemeService.Brush("AccentPrimaryShade022"), Margin = new Thickness(0,8,0,0), TextWrapping = TextWrapping.Wrap
    };
    internal SmartPlaylistRuleGroup Rules => _working;
    internal SmartPlaylistRulesDialog(SmartPlaylistRuleGroup? existing)
    {
        // The with-expression produces copies, so SmartPlaylistService.Fields keeps its
        // unlocalized labels; lookups match on Key, which the copies keep unchanged.
        _displayFields = SmartPlaylistService.Fields.Select(field => field with
        {
            Label = LocalizationService.Get(field.Label)
        }).ToArray();
        // Serializing and deserializing yields a deep copy, so edits reach only _working; a null
        // result from deserialization falls back to a fresh group.
        _working = existing is null ? NewGroup()
            : JsonSerializer.Deserialize<SmartPlaylistRuleGroup>(JsonSerializer.Serialize(existing)) ?? NewGroup();
        Title = LocalizationService.Get("Règles de playlist intelligente");
        Width = 760; Height = 610; MinWidth = 650; MinHeight = 450;
        Background = ThemeService.Brush("BackgroundSecondaryShade002");
        Foreground = ThemeService.Brush("TextPrimaryShade001");
        FontFamily = new FontFamily("Segoe UI Variable Text");

        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = ThemeService.Brush("IconAccentBrush") });
        header.Children.Add(new TextBlock
        {
            Text = LocalizationService.Get("Combinez des conditions et des groupes. Les données absentes ne correspondent pas."),
            Margin = new Thickness(0,6,0,14), Foreground = ThemeService.Brush("TextSecondaryShade029"), TextWrapping = TextWrapping.Wrap
        });
        var presets = new ComboBox { Height=35, Margin=new Thickness(0,0,0,12), Background=ThemeService.Brush("SurfacePrimaryShade001"),
            Foreground=ThemeService.Brush("TextPrimaryShade005") };
        presets.DisplayMemberPath = "Label";
        // This entry has an empty key that Presets never contains, so choosing it fails
        // TryGetValue and leaves the current rules as they are.
        presets.Items.Add(new RuleChoice("", LocalizationService.Get("Modèle prédéfini (optionnel)")));
        foreach (var key in Presets.Keys)
            presets.Items.Add(new RuleChoice(key, LocalizationService.Get(key)));
        presets.SelectedIndex = 0;
        // The preset's parts are copied into the existing _working because the field is readonly
        // and Rules must keep returning the same object; this replaces whatever conditions and
        // subgroups were there before.
        presets.SelectionChanged += (_, _) =>
        {
            if (presets.SelectedItem is RuleChoice choice && Presets.TryGetValue(choice.Key, out var build))
            {
                var preset = build();
                _working.Join = preset.Join;
                _working.Rules = preset.Rules;
                _working.Groups = preset.Groups;
                Render();
            }
        };
        header.Children.Add(presets);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0,12,0,0) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        footer.Children.Add(Button("Annuler", () => DialogResult = false));
        var save = Button("Enregistrer", () =>
        {
            // On failure the localized message is shown and DialogResult stays unset, so the
            // window remains open for correction.
            if (!SmartPlaylistService.Validate(_working, out var message, 0))
            {
                _error.Text = LocalizationService.Get(message);
                return;
            }
            DialogResult = true;
        });
        save.Background = ThemeService.Brush("AccentPrimaryShade001"); save.Foreground = ThemeService.Brush("TextOnAccentShade003");
        save.Margin = new Thickness(8,0,0,0); footer.Children.Add(save);
        // Docked after the footer, so the error line sits just above the buttons; the ScrollViewer
        // added last is undocked and fills the remaining space.
        DockPanel.SetDock(_error, Dock.Bottom); root.Children.Add(_error);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _rulesHost });
        Render();
    }

    private static SmartPlaylistRuleGroup NewGroup() => SmartPlaylistService.NewGroup();

    /// <summary>
    /// Only Rules is set here; Join and Groups keep whatever defaults the group type gives them.
    /// </summary>
    private static SmartPlaylistRuleGroup Group(params SmartPlaylistRule[] rules) => new() { Rules = [.. rules] };

    /// <summary>
    /// Maps an operator key to a label key before localization; any key not listed is used as its
    /// own label.
    /// </summary>
    private static string OperatorLabel(string key) => LocalizationService.Get(key switch
    {
        "Is" => "Est",
        "IsNot" => "N’est pas",
        "Greater" => "Supérieur à",
        "GreaterOrEqual" => "Supérieur ou égal à",
        "Less" => "Inférieur à",
        "LessOrEqual" => "Inférieur ou égal à",
        "Between" => "Entre",
        "Before" => "Avant",
        "After" => "Après",
        "LastDays" => "Dans les N derniers jours",
        "OlderDays" => "Il y a plus de N jours",
        "Contains" => "Contient",
        "NotContains" => "Ne contient pas",
        "ContainsAny" => "Contient au moins un",
        "ContainsAll" => "Contient tous",
        "StartsWith" => "Commence par",
        _ => key
    });

    private static SmartPlaylistRule Rule(string field, string op, string value, string? second = null)
        => new() { Field = field, Operator = op, Value = value, SecondValue = second };

    /// <summary>
    /// Every control is discarded and rebuilt from the model, so state lives only in _working;
    /// validating afterwards shows a problem as soon as an edit creates it, not only on Save.
    /// </summary>
    private void Render()
    {
        _error.Text = string.Empty; _rulesHost.Children.Clear(); RenderGroup(_working, _rulesHost, 0, null);
        if (!SmartPlaylistService.Validate(_working, out var message, 0)) _error.Text = LocalizationService.Get(message);
    }

    /// <summary>
    /// depth 0 is the root, drawn without indent and labelled differently; owner is null only for
    /// the root, which is why the root gets no remove button.
    /// </summary>
    private void RenderGroup(SmartPlaylistRuleGroup group, Panel parent, int depth, SmartPlaylistRuleGroup? owner)
    {
        var border = new Border { BorderBrush = ThemeService.Brush("BorderDefaultShade030"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(depth == 0 ? 0 : 18,0,0,9),
            Background = ThemeService.Brush("SurfacePrimaryShade005") };
        parent.Children.Add(border);
        var stack = new StackPanel(); border.Child = stack;
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(header);
        header.Children.Add(new TextBlock { Text = LocalizationService.Get(depth == 0 ? "Toutes les règles" : "Groupe"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,12,0) });
        // Index 1 maps to "Or"; any other Join value displays as AND and is written as "And" once
        // the user changes it. Changing the join does not re-render, since no controls depend on
        // it.
        var join = new ComboBox { Width = 90, Height = 30, ItemsSource = new[] { "ET", "OU" }.Select(LocalizationService.Get).ToArray(),
            SelectedIndex = group.Join == "Or" ? 1 : 0 };
        join.SelectionChanged += (_, _) => group.Join = join.SelectedIndex == 1 ? "Or" : "And";
        header.Children.Add(join);
        if (owner is not null)
        {
            var remove = Button("Retirer le groupe", () => { owner.Groups.Remove(group); Render(); });
            remove.Margin = new Thickness(12,0,0,0); header.Children.Add(remove);
        }
        // Both loops iterate snapshots, so a remove button that mutates the list and calls Render
        // cannot disturb an enumeration still in progress.
        foreach (var rule in group.Rules.ToArray())
            RenderRule(group, rule, stack);
        foreach (var child in group.Groups.ToArray())
            RenderGroup(child, stack, depth + 1, group);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,8,0,0) };
        stack.Children.Add(actions);
        // A new condition always starts as the WatchState/Is/"Non vu" rule, which uses the choice
        // combo rather than free text.
        actions.Children.Add(Button("+ Condition", () => { group.Rules.Add(Rule("WatchState", "Is", "Non vu")); Render(); }));
        // Subgroups can only be added below depth 5: a group at depth 4 can still add one at depth
        // 5, but a group at depth 5 shows no button.
        if (depth < 5)
        {
            var button = Button("+ Groupe ET/OU", () => { group.Groups.Add(NewGroup()); Render(); });
            button.Margin = new Thickness(8,0,0,0); actions.Children.Add(button);
        }
    }

    private void RenderRule(SmartPlaylistRuleGroup group, SmartPlaylistRule rule, Panel parent)
    {
        var row = new WrapPanel { Margin = new Thickness(0,9,0,0) }; parent.Children.Add(row);
        // A rule whose Field matches no known key gets a placeholder entry with an empty key
        // prepended to the list, so the combo can still show a selection.
        var field = _displayFields.FirstOrDefault(item => item.Key == rule.Field);
        var missing = new SmartPlaylistService.Field("", LocalizationService.Get("Critère indisponible"), "");
        var fieldCombo = new ComboBox { Width = 205, Height = 31,
            ItemsSource = field is null ? new[] { missing }.Concat(_displayFields).ToArray() : _displayFields,
            DisplayMemberPath = "Label", SelectedItem = field ?? missing };
        row.Children.Add(fieldCombo);
        var op = new ComboBox { DisplayMemberPath = "Label", SelectedValuePath = "Key", Width = 135, Height = 31, Margin = new Thickness(6,0,0,0) };
        row.Children.Add(op);
        var value = new TextBox { Width = 180, Height = 31, Text = rule.Value, Margin = new Thickness(6,0,0,0), Padding = new Thickness(6,3,6,3) };
        row.Children.Add(value);
        // Hidden by default; RefreshValue shows it instead of the text box for fields that have a
        // fixed set of values.
        var choices = new ComboBox { DisplayMemberPath = "Label", SelectedValuePath = "Key", Width = 180, Height = 31, Margin = new Thickness(6,0,0,0), Visibility = Visibility.Collapsed };
        row.Children.Add(choices);
        var second = new TextBox { Width = 95, Height = 31, Text = rule.SecondValue ?? "", Margin = new Thickness(6,0,0,0),
            Padding = new Thickness(6,3,6,3), Visibility = rule.Operator == "Between" ? Visibility.Visible : Visibility.Collapsed };
        row.Children.Add(second);
        var remove = Button("×", () => { group.Rules.Remove(rule); Render(); });
        remove.Width = 32; remove.Margin = new Thickness(6,0,0,0); row.Children.Add(remove);
        // Writing the chosen id into the text box raises its TextChanged handler, which stores the
        // id in rule.Value.
        var chooseActor = Button("Choisir l’acteur…", () => { if (ChooseActor() is { } id) value.Text = id.ToString(CultureInfo.InvariantCulture); });
        chooseActor.Margin = new Thickness(6,0,0,0); row.Children.Add(chooseActor);
        // Keeps the rule's operator when the field allows it, otherwise selects the first allowed
        // one; a change of selection raises op.SelectionChanged, which writes the key back into
        // rule.Operator.
        void RefreshOperators()
        {
            var operators = SmartPlaylistService.Operators(rule.Field);
            op.ItemsSource = operators.Select(key => new RuleChoice(key, OperatorLabel(key))).ToArray();
            op.SelectedValue = operators.Contains(rule.Operator) ? rule.Operator : operators.FirstOrDefault();
        }
        void RefreshValue()
        {
            // Checked against the service list by Key, so a rule with an unknown field keeps its
            // row but has every editor except the field combo disabled.
            var exists = SmartPlaylistService.Fields.Any(item => item.Key == rule.Field);
            op.IsEnabled = value.IsEnabled = choices.IsEnabled = second.IsEnabled = exists;
            var choicesSource = rule.Field switch
            {
                "Type" => new[] { "Film", "Série", "Saison", "Épisode", "Autre" },
                "WatchState" => new[] { "Non vu", "En cours", "Vu" },
                "LocalError" or "TmdbAssociation" or "LocalIncomplete" or "Poster" or "Hidden" or "Backdrop" or "LocalComplete"
                    or "SeriesStarted" or "Watchlist" or "NeverStarted" or "UnwatchedStartedEpisode" => new[] { "True", "False" },
                _ => null
            };
            chooseActor.Visibility = rule.Field == "Actor" ? Visibility.Visible : Visibility.Collapsed;
            value.Visibility = choicesSource is null ? Visibility.Visible : Visibility.Collapsed;
            choices.Visibility = choicesSource is null ? Visibility.Collapsed : Visibility.Visible;
            // Only "True" and "False" get translated labels; the stored value is always the
            // untranslated key.
            choices.ItemsSource = choicesSource?.Select(key => new RuleChoice(key, LocalizationService.Get(key switch
                {
                    "True" => "Oui", "False" => "Non", _ => key
                }))).ToArray();
            if (choicesSource is not null)
                choices.SelectedValue = choicesSource.Contains(rule.Value) ? rule.Value : choicesSource[0];
        }
        fieldCombo.SelectionChanged += (_, _) =>
        {
            // Ignores the placeholder, which has an empty key, and the null selection raised while
            // ItemsSource is being replaced.
            if (fieldCombo.SelectedItem is not SmartPlaylistService.Field selected || string.IsNullOrEmpty(selected.Key)) return;
            // The first real pick from a placeholder list only swaps in _displayFields and
            // reselects the same instance; that reselection raises this handler again, and the
            // second pass, now seeing the reference match, updates the rule.
            if (!ReferenceEquals(fieldCombo.ItemsSource, _displayFields))
            {
                fieldCombo.ItemsSource = _displayFields;
                fieldCombo.SelectedItem = selected;
                return;
            }
            rule.Field = selected.Key;
            // Falls back to "Is" when the service lists no operators for the field.
            rule.Operator = SmartPlaylistService.Operators(rule.Field).FirstOrDefault() ?? "Is";
            rule.Value = rule.Field switch
            {
                "Type" => "Film",
                "WatchState" => "Non vu",
                "LocalError" or "TmdbAssociation" or "LocalIncomplete" or "Poster" or "Backdrop" or "LocalComplete" or "SeriesStarted" or "NeverStarted"
                    or "UnwatchedStartedEpisode" => "True",
                _ => ""
            };
            // Setting the text raises TextChanged, which writes the trimmed text back into
            // rule.Value.
            value.Text = rule.Value;
            RefreshOperators();
            RefreshValue();
        };
        op.SelectionChanged += (_, _) =>
        {
            if (op.SelectedItem is not RuleChoice choice) return;
            rule.Operator = choice.Key;
            // Hiding the second box does not clear SecondValue, so an earlier upper bound stays in
            // the rule after switching away from Between.
            second.Visibility = rule.Operator == "Between" ? Visibility.Visible : Visibility.Collapsed;
        };
        value.TextChanged += (_, _) => rule.Value = value.Text.Trim();
        choices.SelectionChanged += (_, _) => { if (choices.SelectedItem is RuleChoice choice) rule.Value = choice.Key; };
        second.TextChanged += (_, _) => rule.SecondValue = second.Text.Trim();
        RefreshOperators();
        RefreshValue();
    }

    /// <summary>
    /// Collects cast members from every loaded media item, keeps those with a positive id and takes
    /// the first entry for each id, then sorts them by name ignoring case in the current culture.
    /// Returns the chosen id, or null when the window is cancelled or nothing is selected.
    /// </summary>
    private int? ChooseActor()
    {
        var actors = MediaRepository.Shared.Load().Values
            .SelectMany(item => item.Cast ?? [])
            .Where(item => item.TmdbId > 0)
            .GroupBy(item => item.TmdbId)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var dialog = new Window
        {
            Title = LocalizationService.Get("Choisir un acteur connu de Quabenor"), Width = 450, Height = 520,
            Background = ThemeService.Brush("BackgroundSecondaryShade002"),
            Foreground = ThemeService.Brush("TextPrimaryShade005")
        };
        var panel = new DockPanel { Margin = new Thickness(12) }; dialog.Content = panel;
        var search = new TextBox { Height = 33, Margin = new Thickness(0,0,0,8), Padding = new Thickness(7,4,7,4) };
        DockPanel.SetDock(search, Dock.Top); panel.Children.Add(search);
        var list = new ListBox { DisplayMemberPath = "Name",
            Background = ThemeService.Brush("SurfacePrimaryShade005"), Foreground = ThemeService.Brush("TextPrimaryShade005") };
        // Closes only when an actor is selected, so an empty click leaves the window open.
        var ok = Button("Choisir", () => { if (list.SelectedItem is TmdbCastMemberMetadata) dialog.DialogResult = true; });
        ok.Margin = new Thickness(0,8,0,0); DockPanel.SetDock(ok, Dock.Bottom); panel.Children.Add(ok);
        panel.Children.Add(list);
        // Filtering is a case-insensitive substring match on the name, and both the filtered and
        // the initial lists are capped at 300 entries.
        search.TextChanged += (_, _) => list.ItemsSource = actors
            .Where(actor => actor.Name.Contains(search.Text, StringComparison.CurrentCultureIgnoreCase))
            .Take(300).ToArray();
        list.ItemsSource = actors.Take(300).ToArray();
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem is TmdbCastMemberMetadata) dialog.DialogResult = true; };
        return SecondaryWindowService.ShowDialog(dialog, this) == true
            && list.SelectedItem is TmdbCastMemberMetadata actor ? actor.TmdbId : null;
    }

    /// <summary>
    /// Localizes the caption and forwards clicks to onClick, giving every button in this dialog the
    /// same size and colours.
    /// </summary>
    private static Button Button(string text, Action onClick)
    {
        var button = new Button { Content = LocalizationService.Get(text), MinWidth = 90, Height = 31,
            Padding = new Thickness(8,0,8,0), Background = ThemeService.Brush("SurfacePrimaryShade004"),
            Foreground = ThemeService.Brush("TextPrimaryShade005"), BorderBrush = ThemeService.Brush("BorderDefaultShade030") };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Pairs the key stored in the model with the label shown in a combo; operator and value combos
    /// select by Key and display Label.
    /// </summary>
    private sealed record RuleChoice(string Key, string Label);
}
