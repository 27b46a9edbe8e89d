using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The Apparence editor: its controls show the theme draft, and each change is previewed at once
/// across the interface. A preset theme keeps its own appearance and only its accent can differ;
/// the custom theme takes every value of the editor.
/// </summary>
public partial class LibrarySettingsDialog
{
    private sealed record ThemeChoice(string Label, object Value);

    private bool _refreshingThemeControls;

    /// <summary>
    /// Shows the appearance of the theme chosen in the editor (the preset's, or the custom one on
    /// the chosen base), without previewing while the controls are set.
    /// </summary>
    private void RefreshThemeControls()
    {
        if (_refreshingThemeControls) return;
        _refreshingThemeControls = true;
        try
        {
            var settings = _themeDraft.ValidatedCopy();
            if (_themeChoice.SelectedValue is FuseTheme selected) settings.Selected = selected;
            if (_themeBase.SelectedValue is FuseTheme baseTheme) settings.Custom.BaseTheme = baseTheme;
            var appearance = settings.Effective;
            _themeChoice.SelectedValue = settings.Selected;
            _themeBase.SelectedValue = settings.Custom.BaseTheme;
            _themeOrange.SelectedValue = ThemeAppearance.NormalizeAccentIntensity(appearance.OrangeIntensity);
            _themeBackground.SelectedValue = appearance.Background;
            _themeText.SelectedValue = appearance.TextContrast;
            _themeCards.SelectedValue = appearance.Cards;
            _themeCorners.SelectedValue = appearance.Corners;
            _themeTransparency.Text = FormatTransparencyPercentage(appearance.Transparency);
            _themeAccentValue.Text = appearance.Accent;
            _themeAccentSwatch.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(appearance.Accent));
            bool custom = settings.Selected == FuseTheme.Custom;
            _themeOrange.IsEnabled = _themeText.IsEnabled = _themeCards.IsEnabled = _themeCorners.IsEnabled = custom;
            _themeContrastWarning.Text = ThemeService.AccentContrast(appearance) < 3d
                ? LocalizationService.Get("Contraste faible : un accent dérivé garde les contrôles lisibles.")
                : string.Empty;
        }
        finally
        {
            _refreshingThemeControls = false;
        }
    }

    /// <summary>
    /// Reads the editor into the draft and applies it to the interface. A transparency that does
    /// not read keeps the draft's.
    /// </summary>
    private void PreviewTheme()
    {
        if (_refreshingThemeControls) return;
        var draft = _themeDraft.ValidatedCopy();
        if (_themeChoice.SelectedValue is FuseTheme selected) draft.Selected = selected;
        if (draft.Selected == FuseTheme.Custom)
        {
            var custom = draft.Custom;
            if (_themeBase.SelectedValue is FuseTheme baseTheme) custom.BaseTheme = baseTheme;
            if (_themeOrange.SelectedValue is double intensity) custom.OrangeIntensity = intensity;
            if (_themeBackground.SelectedValue is ThemeBackground background) custom.Background = background;
            if (_themeText.SelectedValue is ThemeTextContrast text) custom.TextContrast = text;
            if (_themeCards.SelectedValue is ThemeCardStyle cards) custom.Cards = cards;
            if (_themeCorners.SelectedValue is ThemeCorners corners) custom.Corners = corners;
            if (TryReadTransparencyPercentage(out var percentage)) custom.Transparency = percentage / 100d;
        }
        _themeDraft = draft.ValidatedCopy();
        ThemeService.Apply(_themeDraft, diagnostics: false);
    }

    /// <summary>
    /// The accent picker previews each colour; a confirmed colour goes into the draft, a cancelled
    /// pick puts the draft back on screen.
    /// </summary>
    private void ChooseThemeAccent()
    {
        var dialog = new AccentColorDialog(_themeDraft.Effective);
        dialog.PreviewChanged += hex =>
        {
            if (ThemeAppearance.IsColor(hex)) ThemeService.Apply(_themeDraft.WithAccent(hex), diagnostics: false);
        };
        SecondaryWindowService.ShowDialog(dialog, this);
        if (dialog.Confirmed && ThemeAppearance.IsColor(dialog.SelectedHex))
            _themeDraft = _themeDraft.WithAccent(dialog.SelectedHex);
        RefreshThemeControls();
        ThemeService.Apply(_themeDraft, diagnostics: false);
    }
}
