/*
 * Lets the user rename a movie version's edition or label, attach another indexed file as a
 * version of the same work, or detach a version. Each action is confirmed through a modal dialog.
 * Attach and detach first create a pre-operation backup and pass its manifest id to the
 * repository. After a change, the version selector of the open detail page is refreshed, and any
 * error is shown in a warning box instead of propagating.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;

namespace FusePlayer;

public partial class MainWindow
{
    /// <summary>
    /// Builds a small modal editor; edition chooses whether the Edition or the Label field is shown
    /// and saved. Only the Save button sets DialogResult to true, so closing the window any other
    /// way discards the text. Text is saved exactly as typed, including an empty value.
    /// </summary>
    private void EditMovieVersionText(MovieVersionData version, bool edition)
    {
        var dialog = new Window
        {
            Title = edition ? LocalizationService.GetKey("MediaDetail.MovieVersions.EditionTitle") : LocalizationService.GetKey("MediaDetail.MovieVersions.LabelTitle"),
            Width = 410,
            Height = 170,
            MinWidth = 350,
            ResizeMode = ResizeMode.NoResize,
            Background = ThemeService.Brush("BackgroundSecondaryShade007"),
            Foreground = ThemeService.Brush("TextPrimaryShade005")
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        var label = new TextBlock { Text = edition ? LocalizationService.GetKey("MediaDetail.MovieVersions.EditionLabel") : LocalizationService.GetKey("MediaDetail.MovieVersions.DisplayLabel"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 9) };
        panel.Children.Add(label);
        var input = new TextBox { Text = edition ? version.Edition : version.Label, Height = 30 };
        AutomationProperties.SetLabeledBy(input, label);
        panel.Children.Add(input);
        var save = new Button { Content = LocalizationService.GetKey("Common.Save"), MinWidth = 110, Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        save.Click += (_, _) => dialog.DialogResult = true;
        panel.Children.Add(save);
        dialog.Content = panel;
        // Focus and full selection are applied on Loaded, so typing immediately replaces the old
        // text.
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        if (SecondaryWindowService.ShowDialog(dialog, this) != true) return;
        try
        {
            if (edition) _mediaRepository.SetMovieVersionEdition(version.Path, input.Text);
            else _mediaRepository.SetMovieVersionLabel(version.Path, input.Text);
            if (_libraryDetailMediaPath is { } path) RefreshLibraryMovieVersionSelector(path, false);
        }
        catch (Exception error) { QuabenorMessageBox.Show(DialogOwnerWindow, error.Message, LocalizationService.GetKey("MediaDetail.MovieVersions.Title"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Lets the user pick a file and groups it with the work's reference version, which is the
    /// preferred version or else the canonical one. The file must already be indexed, and one whose
    /// media id (compared case-insensitively) is already among the versions is ignored without a
    /// message.
    /// </summary>
    private async Task AttachMovieVersionAsync(MovieWorkData work)
    {
        var dialog = new OpenFileDialog { Title = LocalizationService.Get("Choisir un film déjà indexé dans Quabenor"), Filter = LocalizationService.Get("Films") + "|*.mkv;*.mp4;*.avi;*.mov;*.m4v;*.wmv|" + LocalizationService.Get("Tous les fichiers") + "|*.*" };
        if (SecondaryWindowService.ShowDialog(dialog, DialogOwnerWindow) != true) return;
        try
        {
            var candidateId = _mediaRepository.FindMediaId(dialog.FileName);
            // The reference check runs before the indexing check, so a work with no reference
            // reports that error even for an unindexed file.
            var reference = work.Preferred ?? work.Canonical ?? throw new InvalidOperationException(LocalizationService.GetKey("MediaDetail.MovieVersions.NoReferenceVersion"));
            if (candidateId == null) throw new InvalidOperationException(LocalizationService.GetKey("MediaDetail.MovieVersions.FileNotIndexed"));
            if (work.Versions.Any(item => string.Equals(item.MediaId, candidateId, StringComparison.OrdinalIgnoreCase))) return;
            var info = _mediaRepository.LoadForFiles([reference.Path, dialog.FileName]);
            // A manual two-item SameWork group is built with fresh ids, the reference first and
            // the chosen file second; the same group feeds the preview and the final grouping.
            var group = new DuplicateGroup(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), DuplicateKind.SameWork, DuplicateConfidence.Possible, "Rattachement manuel", "Choix explicite de l’utilisateur", "", [new DuplicateMediaItem(reference.MediaId, reference.Path, System.IO.Path.GetFileNameWithoutExtension(reference.Path), "", 0, "movie", -1, true, []), new DuplicateMediaItem(candidateId, dialog.FileName, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName), "", 0, "movie", -1, true, [])], "");
            var preview = _mediaRepository.BuildMovieVersionGroupingPreview(group);
            // The preview is shown for confirmation; cancelling stops before any backup is
            // created.
            if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(LocalizationService.GetKey("MediaDetail.MovieVersions.AttachTitle"), LocalizationService.GetKey("MediaDetail.MovieVersions.AttachQuestion"), preview, LocalizationService.GetKey("MediaDetail.MovieVersions.AttachAction"), false, false, true, false), this) != true) return;
            // The backup is awaited before grouping, and its manifest id is passed to
            // GroupMovieVersions.
            var backup = await new QuabenorBackupService().CreateAsync(QuabenorBackupKind.PreOperation, "Rattachement d’une version de film");
            _mediaRepository.GroupMovieVersions(group, backup.Manifest.Id);
            if (_libraryDetailMediaPath is { } path) RefreshLibraryMovieVersionSelector(path, false);
        }
        catch (Exception error) { QuabenorMessageBox.Show(DialogOwnerWindow, error.Message, LocalizationService.GetKey("MediaDetail.MovieVersions.AttachFailed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Asks for confirmation naming the version, creates a backup, and detaches the version by path
    /// with that backup's manifest id.
    /// </summary>
    private async Task DetachMovieVersionAsync(MovieVersionData version)
    {
        if (SecondaryWindowService.ShowDialog(new ConfirmCloseDialog(LocalizationService.GetKey("MediaDetail.MovieVersions.DetachTitle"), LocalizationService.FormatKey("MediaDetail.MovieVersions.DetachQuestion", version.DisplayLabel), LocalizationService.GetKey("MediaDetail.MovieVersions.DetachDescription"), LocalizationService.GetKey("MediaDetail.MovieVersions.DetachAction"), false, false, false, true), DialogOwnerWindow) != true) return;
        try
        {
            var backup = await new QuabenorBackupService().CreateAsync(QuabenorBackupKind.PreOperation, "Détachement d’une version de film");
            _mediaRepository.DetachMovieVersion(version.Path, backup.Manifest.Id);
            if (_libraryDetailMediaPath is { } path) RefreshLibraryMovieVersionSelector(path, false);
        }
        catch (Exception error) { QuabenorMessageBox.Show(DialogOwnerWindow, error.Message, LocalizationService.GetKey("MediaDetail.MovieVersions.DetachFailed"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

}
