/*
 * Event handlers for a rename dialog that forward clicks to async preview, apply and template
 * operations. Per-file choices are kept in the _excluded set and the _overrides map, both keyed by
 * source path. Each change to them calls InvalidatePreview. Closing the dialog stops the settings
 * timer, bumps _generation and cancels any pending _request.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    private RoutedEventHandler ChangedHandler(string key) => (_, _) => Changed(key);

    private RoutedEventHandler LoadOnOpen(MediaRenamePreset initialPreset) => async (_, _) => await LoadSettingsAsync(initialPreset);

    private void Toggle(object sender, RoutedEventArgs e)
    {
        // Reading OriginalSource lets one handler serve every checkbox inside preview rows; lines
        // whose CanInclude is false are ignored.
        if (e.OriginalSource is not CheckBox { DataContext: PreviewLine line } checkBox || !line.CanInclude) return;
        if (checkBox.IsChecked.GetValueOrDefault()) _excluded.Remove(line.SourcePath);
        else _excluded.Add(line.SourcePath);
        InvalidatePreview();
    }

    private void DetailRename(object sender, TextChangedEventArgs e)
    {
        // Edits are ignored while _updatingDetail is set or no detail path is selected.
        if (_updatingDetail || _detailPath is null) return;
        var path = _detailPath;
        // Blank or whitespace text removes the override for that path rather than storing an empty
        // name.
        if (string.IsNullOrWhiteSpace(_override.Text)) _overrides.Remove(path);
        else _overrides[path] = _override.Text;
        InvalidatePreview();
    }

    private async void Fetch(object sender, RoutedEventArgs e)
    {
        await GeneratePreviewAsync(false, false);
    }

    /// <summary>
    /// Its EventArgs signature lets this handler take non-routed events as well as clicks; unlike
    /// Fetch it passes true as the first argument.
    /// </summary>
    private async void Regenerate(object? sender, EventArgs e)
    {
        await GeneratePreviewAsync(true, false);
    }

    private async void Apply(object sender, RoutedEventArgs e)
    {
        await ApproveAsync();
    }

    private void BrowseRoot(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L("Dossier de destination") };
        // A cancelled dialog or a null result leaves the root text unchanged.
        if (SecondaryWindowService.ShowDialog(dialog, this).GetValueOrDefault())
            _text["root"].Text = dialog.FolderName;
    }

    private void ChooseDestination(object sender, RoutedEventArgs e)
    {
        ChooseCommonDestination();
    }

    private void ClearDestination(object sender, RoutedEventArgs e)
    {
        SetCommonDestination(null);
    }

    private async void SaveTemplate(object sender, RoutedEventArgs e)
    {
        await SaveTemplateAsync();
    }

    private async void DeleteTemplate(object sender, RoutedEventArgs e)
    {
        await DeleteTemplateAsync();
    }

    private void DialogClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _settingsTimer.Stop();
        CloseSeasonPicker(false);
        _generation++;
        _request?.Cancel();
    }
}
