/*
 * Keeps the rename dialog's season picker and its per-token template editors in step with the
 * current sources and the pattern text. RefreshSeasonSelection groups series sources by season,
 * rebuilds the toggle tiles only when the set of seasons changes, then recomputes each tile's
 * three-state check, label and tooltip from the `_excluded` set. PrepareTemplateForEditor turns a
 * stored template into the editor's form, moving number prefixes and fixed digit counts out of the
 * text into `_templateNumberPrefixes` and `_templateNumberDigits`. RefreshTemplateValues builds
 * one field per token in the pattern, and its handlers write edits back into those dictionaries or
 * `_tokenTextOverrides` and then invalidate the preview. `_updatingTemplateValues` stops those
 * handlers from reacting to the refresh's own writes.
 */
using FusePlayer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window {
    private void RefreshSeasonSelection() {
        // Does nothing until the selector, picker and column all exist. The column is then shown
        // as soon as any series source exists, even if none of them carries a season.
        if (_seasonSelector == null || _seasonPicker == null || _seasonColumn == null) return;
        var seriesSources = CurrentSources().Where(IsSeriesSource).ToArray();
        _seasonColumn.Visibility = seriesSources.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        // `Season is >= 0` drops null and negative seasons, so only numbered seasons get a tile;
        // groups are sorted by season number.
        var groups = seriesSources.Where(source => source.Season is >= 0).GroupBy(source => source.Season!.Value).OrderBy(group => group.Key).ToArray();
        _seasonSelector.Visibility = groups.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        if (groups.Length == 0) { CloseSeasonPicker(false); return; }
        // Tiles are rebuilt only when the sorted season keys change. For example, seasons {1,2}
        // followed by {1,2} keep the same buttons and handlers, while {1,2} followed by {1,3}
        // rebuilds them all.
        if (!_seasonButtons.Keys.Order().SequenceEqual(groups.Select(group => group.Key))) {
            _seasonTiles.Children.Clear(); _seasonButtons.Clear();
            foreach (var group in groups) {
                var season = group.Key;
                var button = new ToggleButton { MinWidth = 38, MinHeight = 38, Margin = new(3), FontSize = 12 };
                button.SetResourceReference(FrameworkElement.StyleProperty, "FuseCalendarButton");
                button.Click += (_, _) => {
                    // The file list is taken at click time and skips missing sources. The flag
                    // passed is true when at least one present file of the season is excluded, and
                    // false when all are included or none are present.
                    var files = CurrentSources().Where(source => IsSeriesSource(source) && source.Season == season && !source.MissingSource).ToArray();
                    SelectSeasons([season], !files.All(source => !_excluded.Contains(source.Path)));
                };
                _seasonButtons.Add(season, button); _seasonTiles.Children.Add(button);
            }
        }
        var chosen = 0; var partial = 0; var excludedSeasons = new List<int>();
        foreach (var group in groups) {
            // Missing files never count as selected. A season counts as chosen when at least one
            // present file is not excluded; otherwise it joins the excluded list.
            var available = group.Where(source => !source.MissingSource).ToArray();
            var selected = available.Count(source => !_excluded.Contains(source.Path));
            var isPartial = selected > 0 && selected < available.Length;
            if (selected > 0) chosen++; else excludedSeasons.Add(group.Key);
            if (isPartial) partial++;
            var button = _seasonButtons[group.Key];
            button.IsEnabled = available.Length != 0;
            // Three states, for example with 3 present files: 0 selected gives false, 3 gives
            // true, and 1 gives null (indeterminate).
            button.IsChecked = selected == 0 ? false : !isPartial ? true : null;
            // D2 pads the number, so season 3 shows "03", with " ·" appended when the selection is
            // partial.
            button.Content = group.Key.ToString("D2", CultureInfo.CurrentCulture) + (isPartial ? " ·" : "");
            var seasonTip = group.Key == 0 ? L("Saison 0 · Épisodes spéciaux") : LocalizationService.Format("Saison {0}", group.Key);
            // The total here is `group.Count()`, which includes missing files, while the selected
            // count only covers present ones.
            seasonTip += " · " + LocalizationService.Format("{0} / {1} fichiers sélectionnés", selected, group.Count());
            if (isPartial) seasonTip += " · " + L("Sélection partielle");
            if (available.Length == 0) seasonTip += " · " + L("Fichiers introuvables — exclus");
            button.ToolTip = seasonTip;
            AutomationProperties.SetName(button, seasonTip);
        }
        _seasonPickerText.Text = LocalizationService.Format("Saisons : {0} / {1}", chosen, groups.Length);
        _seasonCount.Text = LocalizationService.Format("{0} sélectionnée(s)", chosen);
        var excludedText = string.Join(", ", excludedSeasons);
        // Up to four excluded seasons are listed by number; five or more are reported only as a
        // count.
        _seasonNote.Text = excludedSeasons.Count == 0
            ? L("Toutes les saisons")
            : excludedSeasons.Count <= 4 ? L("Exclues : ") + excludedText : LocalizationService.Format("{0} saisons exclues", excludedSeasons.Count);
        if (partial > 0) _seasonNote.Text += " · " + LocalizationService.Format("{0} partielle(s)", partial);
        var tooltip = _seasonPickerText.Text + "\n" + (excludedSeasons.Count == 0 ? L("Toutes les saisons") : L("Saisons exclues : ") + excludedText);
        if (partial > 0) tooltip += "\n" + L("Un point indique une saison partiellement sélectionnée.");
        // Sources with no season get no tile, so the tooltip points to the list for them.
        if (seriesSources.Any(source => source.Season is not >= 0)) tooltip += "\n" + L("Les fichiers sans saison renseignée se sélectionnent dans la liste.");
        _seasonNote.ToolTip = tooltip;
        _seasonPicker.ToolTip = tooltip;
        AutomationProperties.SetName(_seasonPicker, tooltip);
    }

    private string PrepareTemplateForEditor(string template, bool importLegacyLabels = false) {
        var normalized = MediaRenameService.NameOnlyTemplate(template);
        // A template that matches one of these three presets, ignoring case, is swapped for the
        // editor's canonical form. The prefixes are then set explicitly, which is why the legacy
        // label import is skipped.
        foreach (var preset in new[] { MediaRenamePreset.Series, MediaRenamePreset.AnimeSeasons, MediaRenamePreset.AnimeAbsolute }) {
            if (!string.Equals(normalized, MediaRenameService.NameOnlyTemplate(MediaRenameService.TemplateFor(preset)), StringComparison.OrdinalIgnoreCase)) continue;
            normalized = preset == MediaRenamePreset.AnimeAbsolute
                ? "%série% - %numeroabsolu% - %titreepisode%"
                : "%série% - %saison%%épisode% - %titreepisode%";
            _templateNumberPrefixes["saison"] = "S"; _templateNumberPrefixes["episode"] = "E"; _templateNumberPrefixes["numeroabsolu"] = "";
            importLegacyLabels = false;
            break;
        }
        // Each numeric token's prefix is reset to empty first. Only saison and episode then try to
        // lift a literal S or E written just before the token into the prefix.
        if (importLegacyLabels) {
            foreach (var key in MediaRenameService.TemplateTokens(normalized).Where(token => MediaRenameService.CanFormatNumber(token.Key)).Select(token => token.Key).Distinct()) {
                _templateNumberPrefixes[key] = "";
                var label = key == "saison" ? "S" : key == "episode" ? "E" : "";
                if (label.Length == 0) continue;
                var tokenName = key == "episode" ? "[eé]pisode" : "saison";
                // Matches the label when no letter or digit precedes it and the token (optionally
                // with a `:00…` format) follows it. Because matching ignores case, "s" matches as
                // well as "S".
                var pattern = $@"(?<![\p{{L}}\p{{N}}]){label}(?=%{tokenName}(?::0+)?%)";
                var matches = Regex.Matches(normalized, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // The label is lifted only when every occurrence of the token is preceded by it
                // and all matched labels are identical. A mix such as "S" and "s" leaves the
                // prefix empty and the text untouched.
                if (matches.Count != MediaRenameService.TemplateTokens(normalized).Count(token => token.Key == key)
                    || matches.Select(match => match.Value).Distinct(StringComparer.Ordinal).Count() != 1) continue;
                _templateNumberPrefixes[key] = matches[0].Value;
                normalized = Regex.Replace(normalized, pattern, "", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            }
        }
        // When every occurrence of a numeric token has the same explicit digit count from 1 to 12,
        // that count is stored and the inline format is removed. Mixed counts, no count, or counts
        // outside that range leave the pattern as it is.
        foreach (var group in MediaRenameService.TemplateTokens(normalized).Where(token => MediaRenameService.CanFormatNumber(token.Key)).GroupBy(token => token.Key)) {
            var digits = group.Select(token => token.Digits).Distinct().ToArray();
            if (digits.Length != 1 || digits[0] is not { } digit || digit is < 1 or > 12) continue;
            _templateNumberDigits[group.Key] = digit;
            normalized = MediaRenameService.WithoutNumericFormat(normalized, group.Key);
        }
        return normalized;
    }

    private void RefreshTemplateValues() {
        // This guard also blocks reentry from the reset handler's own call.
        if (_updatingTemplateValues || !_text.TryGetValue("pattern", out var pattern)) return;
        _updatingTemplateValues = true;
        try {
            // Skips extension, keeps only the first occurrence of each key, and keeps only keys
            // known to `FormatVariables`.
            var activeTokens = MediaRenameService.TemplateTokens(pattern.Text).Where(token => token.Key != "extension")
                .DistinctBy(token => token.Key).Where(token => FormatVariables.Any(variable => variable.Key == token.Key)).ToArray();
            // Fields are rebuilt only when the key sequence changes, including its order.
            if (!_templateFields.Keys.SequenceEqual(activeTokens.Select(token => token.Key))) {
                _templateFields.Clear(); _templateValues.Children.Clear();
                foreach (var token in activeTokens) {
                    var variable = FormatVariables.First(item => item.Key == token.Key);
                    var key = variable.Key;
                    var numeric = MediaRenameService.CanFormatNumber(key);
                    var field = new Grid { Margin = new(0, 0, 12, 10) };
                    field.RowDefinitions.Add(new() { Height = GridLength.Auto });
                    field.RowDefinitions.Add(new() { Height = GridLength.Auto });
                    field.ColumnDefinitions.Add(new());
                    field.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    field.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    field.Children.Add(Label($"{variable.Label} · {variable.Syntax}", 12));
                    // A numeric field edits the prefix text rather than the number. Non-numeric
                    // tokens whose text cannot be customized are shown read-only.
                    var value = new TextBox {
                        IsReadOnly = !numeric && !MediaRenameService.CanCustomizeTokenText(key),
                        MaxLength = numeric ? 64 : 220
                    };
                    value.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryDialogTextBox");
                    value.ToolTip = L(numeric ? "Texte devant le numéro automatique : S, E, É ou un texte de votre choix. Laissez vide pour afficher le numéro seul." : value.IsReadOnly ? "Valeur automatique du fichier." : "Sans modification : valeur propre à chaque fichier. Une saisie remplace ce texte pour tout le lot.");
                    AutomationProperties.SetName(value, L(variable.Label) + (numeric ? " · " + L("Texte devant le numéro") : ""));
                    Grid.SetRow(value, 1); field.Children.Add(value);
                    TextBox? digits = null;
                    if (numeric) {
                        var label = Label("Chiffres", 12); label.Margin = new(8, 4, 0, 6); Grid.SetColumn(label, 1); field.Children.Add(label);
                        digits = new TextBox { Width = 64, Margin = new(8, 0, 0, 0), MaxLength = 2 };
                        digits.SetResourceReference(FrameworkElement.StyleProperty, "FuseSettingsNumberBox");
                        AutomationProperties.SetName(digits, L(variable.Label) + " · " + L("Nombre de chiffres"));
                        Grid.SetRow(digits, 1); Grid.SetColumn(digits, 1); field.Children.Add(digits);
                        var input = digits;
                        input.TextChanged += (_, _) => {
                            if (_updatingTemplateValues) return;
                            // `NumberStyles.None` rejects signs and spaces. For example, "3" is
                            // stored and recorded in Tag, while "0", "13" or " 3" change nothing,
                            // but the preview is still invalidated.
                            if (int.TryParse(input.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 12) {
                                _templateNumberDigits[key] = parsed;
                                input.Tag = parsed;
                                // Removes any inline format for this key from the pattern so the
                                // digit count lives only in `_templateNumberDigits`.
                                var sanitizedPattern = MediaRenameService.WithoutNumericFormat(pattern.Text, key);
                                if (sanitizedPattern != pattern.Text) pattern.Text = sanitizedPattern;
                            }
                            InvalidatePreview();
                        };
                    }
                    var reset = CompactButton("", null);
                    reset.Content = new TextBlock { Text = "\uE72C", FontFamily = new("Segoe MDL2 Assets"), FontSize = 15 };
                    reset.Margin = new(7, 0, 0, 0); reset.MinHeight = 38;
                    reset.ToolTip = L(numeric ? "Rétablir le libellé par défaut" : "Revenir à la valeur automatique de chaque fichier");
                    AutomationProperties.SetName(reset, L("Revenir à la valeur automatique") + " · " + L(variable.Label));
                    Grid.SetRow(reset, 1); Grid.SetColumn(reset, 2); field.Children.Add(reset);
                    reset.Click += (_, _) => {
                        // Restores S, E or empty as the prefix, or drops the override so each
                        // file's own value shows again, then redraws the fields.
                        if (numeric) _templateNumberPrefixes[key] = DefaultNumberPrefix(key);
                        else _tokenTextOverrides.Remove(key);
                        RefreshTemplateValues(); InvalidatePreview();
                    };
                    value.TextChanged += (_, _) => {
                        // Ignores writes made by the refresh and any edits to read-only fields.
                        if (_updatingTemplateValues || value.IsReadOnly) return;
                        if (numeric) _templateNumberPrefixes[key] = value.Text;
                        else _tokenTextOverrides[key] = value.Text;
                        InvalidatePreview();
                    };
                    _templateFields.Add(key, new(field, value, digits, reset));
                    _templateValues.Children.Add(field);
                }
            }
            var selected = SelectedCandidate;
            foreach (var token in activeTokens) {
                var fields = _templateFields[token.Key];
                var overrideValue = _tokenTextOverrides.GetValueOrDefault(token.Key);
                // An override wins; otherwise the value comes from the selected candidate, or is
                // empty when nothing is selected.
                var current = overrideValue ?? (selected == null ? "" : MediaRenameService.TemplateValue(selected, token.Key));
                if (fields.Digits != null) {
                    // A digit count still written in the pattern takes precedence over the stored
                    // one; with neither, the count is 2.
                    var digits = token.Digits ?? _templateNumberDigits.GetValueOrDefault(token.Key, 2);
                    // Tag holds the last applied count, so the box is rewritten only when the
                    // count changes, leaving partial typing alone. A pending text in
                    // `_restoredDigitText` is shown once and then removed.
                    if (fields.Digits.Tag is not int old || old != digits) {
                        fields.Digits.Tag = digits;
                        fields.Digits.Text = _restoredDigitText.Remove(token.Key, out var restored)
                            ? restored : digits.ToString(CultureInfo.InvariantCulture);
                    }
                    // For numeric tokens the value box shows the prefix, not a number.
                    current = _templateNumberPrefixes.GetValueOrDefault(token.Key, "");
                }
                if (fields.Value.Text != current) fields.Value.Text = current;
                // Reset is shown for a numeric field when its prefix differs from the default, and
                // for a text field when an override exists on an editable box.
                fields.Reset.Visibility = fields.Digits != null
                    ? (current != DefaultNumberPrefix(token.Key) ? Visibility.Visible : Visibility.Collapsed)
                    : (overrideValue != null && !fields.Value.IsReadOnly ? Visibility.Visible : Visibility.Collapsed);
            }
            _templateValues.Visibility = activeTokens.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        } finally { _updatingTemplateValues = false; }
    }
    /// <summary>
    /// Holds one token's controls; Digits is null for non-numeric tokens.
    /// </summary>
    private sealed record TemplateValueField(Grid Panel, TextBox Value, TextBox? Digits, Button Reset);

    /// <summary>
    /// saison gives "S", episode gives "E", and any other key, such as numeroabsolu, gives an empty
    /// prefix.
    /// </summary>
    private static string DefaultNumberPrefix(string key) => key switch {
        "saison" => "S", "episode" => "E", _ => ""
    };
}
