/*
 * Shows a dialog for choosing the theme's accent colour, previewing each pick live and warning
 * when contrast is low. Picker changes refresh the contrast notice and raise PreviewChanged with
 * the new hex value. Reset restores the base theme preset's accent. Apply closes with Confirmed
 * and DialogResult set to true only when the picker's input is valid. Cancel and Escape close with
 * both set to false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class AccentColorDialog : Window
{
	public event Action<string> PreviewChanged;

	readonly ThemeAppearance _appearance;
	readonly System.Windows.Media.Color _defaultColor;
	public bool Confirmed { get; private set; }
	public string SelectedHex => Picker.SelectedHex;

	internal AccentColorDialog(ThemeAppearance appearance)
	{
		InitializeComponent();
		_appearance = appearance.ValidatedCopy();
		// The preset accent for the base theme becomes the colour Reset restores.
		_defaultColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeAppearance.Preset(_appearance.BaseTheme).Accent);
		Picker.SelectedColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_appearance.Accent);
		Picker.ColorChanged += _ =>
		{
			UpdateContrastInformation();
			PreviewChanged?.Invoke(SelectedHex);
		};
		SecondaryWindowService.SetContentViewport(this, ColorViewport);
		Loaded += (_, _) => CancelButton.Focus();
		// The starting colour was set before the ColorChanged handler was attached, so the notice
		// is computed once here for it.
		UpdateContrastInformation();
		LocalizationService.ApplyToWindow(this);
	}

	void UpdateContrastInformation()
	{
		var appearance = _appearance.ValidatedCopy();
		appearance.Accent = SelectedHex;
		// A ratio below 3 shows the notice: 2.5 shows it, 3.0 hides it and collapses the text.
		var insufficient = ThemeService.AccentContrast(appearance) < 3d;
		ContrastInformationText.Text = insufficient
			? LocalizationService.Get("La couleur choisie est conservée. Un texte adapté et un accent dérivé préservent la lisibilité des contrôles critiques.")
			: string.Empty;
		ContrastInformationText.Visibility = insufficient ? Visibility.Visible : Visibility.Collapsed;
	}

	void Reset_OnClick(object sender, RoutedEventArgs e)
	{
		Picker.SelectedColor = _defaultColor;
	}

	void Apply_OnClick(object sender, RoutedEventArgs e)
	{
		// Invalid picker input leaves the dialog open with no result set.
		if (!Picker.IsInputValid)
			return;
		Confirmed = true;
		DialogResult = true;
	}

	void Cancel_OnClick(object sender, RoutedEventArgs e)
	{
		Confirmed = false;
		DialogResult = false;
	}

	void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape)
			return;
		// Marked handled so the Escape press is not processed further once the dialog closes as
		// cancelled.
		e.Handled = true;
		Cancel_OnClick(sender, e);
	}

	void TitleBar_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		if (e.LeftButton != MouseButtonState.Pressed) return;
		e.Handled = true; DragMove();
	}
}
