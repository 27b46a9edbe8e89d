using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

// The chapter-skip choices of one series or one film, opened from its card menu. Each choice is
// on, off or left to the general setting (the third state).
public partial class MainWindow
{
    private void OpenMediaChapterSkip(string seriesKey, string title) =>
        EditChapterSkipProfile(seriesKey, title);

    /// <summary>
    /// A film's choices are kept under "film:" and its media id, so they follow the file when it
    /// is renamed; the id is looked up off the UI thread.
    /// </summary>
    private async void OpenFilmChapterSkipAsync(string path, string title)
    {
        string? mediaId = await RunScheduled(() => _mediaRepository.FindMediaId(path), BackgroundResource.Sql, BackgroundWorkPriority.Interaction);
        if (_isClosing) return;
        if (string.IsNullOrWhiteSpace(mediaId))
        {
            ShowToast("Ce film n’est pas encore indexé.");
            return;
        }
        EditChapterSkipProfile(ChapterSkipSettings.FilmKeyPrefix + mediaId, title);
    }

    private void EditChapterSkipProfile(string key, string title)
    {
        var profile = _chapterSkip.ForMedia(key);
        CheckBox Choice(string text, bool? value)
        {
            var check = DialogLayout.CheckBox(text, false);
            check.IsThreeState = true;
            check.IsChecked = value;
            return check;
        }
        var intro = Choice("Passer le générique de début", profile.SkipIntro);
        var recap = Choice("Passer le résumé des épisodes précédents", profile.SkipRecap);
        var credits = Choice("Passer le générique de fin", profile.SkipCredits);
        var protectedScenes = Choice("Passer les scènes protégées", profile.SkipProtectedScenes);
        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(title));
        body.Children.Add(DialogLayout.Text(LocalizationService.Get("Une case grisée suit le réglage général."), secondary: true));
        body.Children.Add(intro);
        body.Children.Add(recap);
        body.Children.Add(credits);
        body.Children.Add(protectedScenes);
        var dialog = new Window { Width = 460, Owner = this };
        var cancel = DialogLayout.Button("Annuler", () => dialog.DialogResult = false);
        cancel.IsCancel = true;
        var save = DialogLayout.Button("Enregistrer", () => dialog.DialogResult = true, accent: true);
        DialogLayout.Frame(dialog, LocalizationService.GetKey("Settings.ChapterSkip.Title"), body, cancel, save);
        dialog.Loaded += (_, _) => BringAuxiliaryDialogAboveVideo(dialog);
        if (ShowModalDialog(() => SecondaryWindowService.ShowDialog(dialog, this)) != true) return;

        var updated = profile with
        {
            SkipIntro = intro.IsChecked,
            SkipRecap = recap.IsChecked,
            SkipCredits = credits.IsChecked,
            SkipProtectedScenes = protectedScenes.IsChecked
        };
        bool film = key.StartsWith(ChapterSkipSettings.FilmKeyPrefix, StringComparison.OrdinalIgnoreCase);
        var profiles = new Dictionary<string, ChapterSkipProfile>((film ? _chapterSkip.Films : _chapterSkip.Series) ?? new Dictionary<string, ChapterSkipProfile>(), StringComparer.OrdinalIgnoreCase)
        {
            [key] = updated
        };
        _chapterSkip = (film ? _chapterSkip with { Films = profiles } : _chapterSkip with { Series = profiles }).ValidatedCopy();
        InvalidateChapterSkipPlan();
        if (!PersistSession(flushImmediately: true)) ShowToast("Réglages des chapitres non enregistrés.");
    }
}
