/*
 * Previews text disclosure choices live: each checkbox change is applied through
 * TextDisclosureService at once. The settings captured at startup are restored when the dialog
 * closes without a true result and without imported settings.
 */
using System.Windows;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

public partial class LibrarySettingsDialog
{
    public TextDisclosureSettings TextDisclosureSettings => new()
    {
        MediaSynopsisEnabled = MediaSynopsisDisclosureCheckBox.IsChecked == true,
        ActorBiographyEnabled = ActorBiographyDisclosureCheckBox.IsChecked == true
    };

    private void InitializeTextDisclosureEditor()
    {
        _textDisclosureBeforePreview = TextDisclosureService.Current;
        MediaSynopsisDisclosureCheckBox.IsChecked = _textDisclosureBeforePreview.MediaSynopsisEnabled;
        ActorBiographyDisclosureCheckBox.IsChecked = _textDisclosureBeforePreview.ActorBiographyEnabled;
        // The flag is set only after the checkboxes hold the captured values, so that initial
        // assignment is not applied as a change.
        _textDisclosureInitialized = true;
        Closed += (_, _) =>
        {
            if (DialogResult != true && !SettingsImported)
                TextDisclosureService.Apply(_textDisclosureBeforePreview);
        };
    }

    private void TextDisclosurePreference_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_textDisclosureInitialized)
            TextDisclosureService.Apply(TextDisclosureSettings);
    }
}
