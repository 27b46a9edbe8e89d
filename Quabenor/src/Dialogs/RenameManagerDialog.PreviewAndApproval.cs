/*
 * Keeps the rename dialog's option controls consistent with each other, turns them into rename
 * options, and builds a preview on the shared background scheduler. It also re-checks an approved
 * preview on disk before confirming, and summarises the result. The shared counter _generation
 * marks the latest preview or approval run: each run bumps it and drops its own results once a
 * newer run has started. _request holds the cancellation source of the newest run. _busy and
 * _validPreview gate the apply button, and UpdateSummary re-evaluates it after every run. Edits
 * flow through InvalidatePreview to GeneratePreviewAsync, and ApproveAsync falls back to a fresh
 * preview when the files on disk no longer match.
 */
using FusePlayer.Services;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// Recomputes which controls are enabled or visible from the current toggles, the delete mode
    /// and the common destination. It has no side effects beyond the controls themselves.
    /// </summary>
    private void UpdateDependencies()
    {
        // Looks up the key among text entries first, then toggles, and ignores unknown keys. For a
        // text entry sitting in a StackPanel, the whole panel is switched so its label follows.
        // Toggles are switched directly.
        void Enabled(string key, bool value)
        {
            var element = (FrameworkElement?)_text.GetValueOrDefault(key) ?? _toggles.GetValueOrDefault(key);
            if (element is null) return;
            if (element.Parent is StackPanel panel && _text.ContainsKey(key)) panel.IsEnabled = value;
            else element.IsEnabled = value;
        }
        foreach (var key in new[] { "start", "step", "digits", "reset", "sequence", "numberName" })
            Enabled(key, On("number"));
        foreach (var key in new[] { "find", "replacement", "regex" })
            Enabled(key, On("replace"));
        Enabled("pattern", On("template"));
        ((FrameworkElement)_preset.Parent).IsEnabled = On("template");
        // Read once so that every control below reflects the same destination value.
        var commonDestination = EffectiveCommonDestination;
        _commonDestinationSection.Visibility = On("folders") ? Visibility.Collapsed : Visibility.Visible;
        _chooseCommonDestination.IsEnabled = !_initializing;
        // The path label and its clear button are shown only when a common destination exists.
        _commonDestinationPath.Visibility = _clearCommonDestination.Visibility = commonDestination is null
            ? Visibility.Collapsed : Visibility.Visible;
        _commonDestinationPath.Text = commonDestination ?? "";
        _commonDestinationPath.ToolTip = commonDestination;
        // A common destination rules out resetting numbering per folder and keeping files in
        // place.
        Enabled("reset", On("number") && commonDestination is null);
        Enabled("keep", commonDestination is null);
        _destinationEditor.Visibility = On("keep") || commonDestination is not null ? Visibility.Collapsed : Visibility.Visible;
        // Shows only the destination's last folder name; the trailing separator is trimmed first,
        // so "D:\Films\" shows "Films". For a drive root such as "D:\" the name is empty, so the
        // full path is shown instead.
        _location.Text = commonDestination is null
            ? L(On("keep") ? "Destination : dossier actuel" : "Changement de dossier autorisé — voir les chemins finaux.")
            : LocalizationService.Format("Dossier commun : {0}",
                Path.GetFileName(Path.TrimEndingDirectorySeparator(commonDestination))
                    is { Length: > 0 } name ? name : commonDestination);
        _location.ToolTip = commonDestination;
        Enabled("subtitles", !On("folders"));
        Enabled("deleteCount", On("delete"));
        ((FrameworkElement)_deleteMode.Parent).IsEnabled = On("delete");
        // Delete mode 0 works by position (with optional from-end); any other mode works by marker
        // text.
        Enabled("deletePosition", On("delete") && _deleteMode.SelectedIndex == 0);
        Enabled("deleteEnd", On("delete") && _deleteMode.SelectedIndex == 0);
        Enabled("marker", On("delete") && _deleteMode.SelectedIndex != 0);
        foreach (var key in new[] { "moveFrom", "moveCount", "moveTo", "moveFromEnd", "moveToEnd" })
            Enabled(key, On("move"));
    }

    /// <summary>
    /// Snapshot of the controls as rename options. Ranged values are read only when their feature
    /// is on; otherwise fixed values are used (start 1, step 1, 2 digits, and zero for delete and
    /// move). Subtitles are forced off in folders mode, matching UpdateDependencies, and the root
    /// is empty when files keep their location.
    /// </summary>
    private MediaRenameOptions Options() => new()
    {
        UseTemplate = On("template"), Template = Value("pattern"),
        Root = On("keep") ? "" : Value("root"), CommonDestination = EffectiveCommonDestination,
        KeepLocation = On("keep"), FoldersOnly = On("folders"),
        IncludeSubtitles = On("subtitles") && !On("folders"), Order = _order.SelectedIndex,
        Numbering = On("number"), Start = On("number") ? Numeric("start", 0, 1000000) : 1,
        Increment = On("number") ? Numeric("step", 1, 1000000) : 1,
        Digits = On("number") ? Numeric("digits", 1, 12) : 2,
        ResetPerFolder = On("reset"), NumberPattern = Value("sequence"),
        NumberNameOverride = Value("numberName"), TokenTextOverrides = TemplateValueOverrides(),
        TokenNumberDigits = TemplateNumberPresentation(false),
        TokenNumberPrefixes = TemplateNumberPrefixes(false),
        Prefix = Value("prefix"),
        Suffix = Value("suffix"), Replace = On("replace"), Regex = On("regex"),
        Find = Value("find"), Replacement = Value("replacement"), Delete = On("delete"),
        DeletePosition = On("delete") && _deleteMode.SelectedIndex == 0 ? Numeric("deletePosition", 0, 1000000) : 0,
        DeleteCount = On("delete") ? Numeric("deleteCount", 0, 1000000) : 0,
        DeleteFromEnd = On("deleteEnd"), DeleteMode = _deleteMode.SelectedIndex,
        DeleteMarker = Value("marker"), Move = On("move"),
        MoveFrom = On("move") ? Numeric("moveFrom", 0, 1000000) : 0,
        MoveCount = On("move") ? Numeric("moveCount", 0, 1000000) : 0,
        MoveTo = On("move") ? Numeric("moveTo", 0, 1000000) : 0,
        MoveFromEnd = On("moveFromEnd"), MoveToEnd = On("moveToEnd")
    };

    /// <summary>
    /// Ignored while the dialog is initialising or after it has closed. The preview is started
    /// without awaiting, because GeneratePreviewAsync handles its own exceptions.
    /// </summary>
    private void InvalidatePreview()
    {
        if (_initializing || _closed) return;
        SchedulePreferenceSave();
        RefreshSeasonSelection();
        _ = GeneratePreviewAsync(debounce: true);
    }

    private async Task GeneratePreviewAsync(bool addSuffix = false, bool debounce = false)
    {
        if (_closed) return;
        // Taking a new generation and cancelling the previous request makes any older run end in
        // OperationCanceledException or drop its results at the generation check.
        int generation = ++_generation;
        _request?.Cancel();
        using var request = new CancellationTokenSource();
        _request = request;
        // Apply is disabled at once, so rows from the previous preview cannot be approved while
        // the refresh runs.
        _busy = true; _validPreview = false; _apply.IsEnabled = false;
        _previewHeader.Text = L("Aperçu du résultat — actualisation…");
        _summary.Text = L("Mise à jour de l’aperçu… Les anciens résultats ne peuvent pas être appliqués.");
        UpdateDetail();
        try
        {
            // Debounce: each edit within 160 ms cancels the pending delay, so only the last edit
            // of a burst builds a preview.
            if (debounce) await Task.Delay(TimeSpan.FromMilliseconds(160), request.Token);
            var options = Options();
            // The excluded set and the overrides are copied for the background work, with
            // case-insensitive path keys.
            var excluded = new System.Collections.Generic.HashSet<string>(_excluded, StringComparer.OrdinalIgnoreCase);
            var overrides = new System.Collections.Generic.Dictionary<string, string>(_overrides, StringComparer.OrdinalIgnoreCase);
            var (rows, updatedOverrides) = await BackgroundTaskScheduler.Shared.ScheduleAsync(
                "rename.preview", BackgroundWorkPriority.Visible, BackgroundResource.Disk,
                token =>
                {
                    var currentRows = MediaRenameService.CreatePreview(
                        _candidates, options, excluded, token, overrides);
                    // Without addSuffix there is a single pass and no new overrides.
                    if (!addSuffix)
                        return Task.FromResult((currentRows, new System.Collections.Generic.Dictionary<string, string>()));
                    // With addSuffix, a second pass adds suffixes. Each non-associated row whose
                    // proposed path differs from the first pass becomes an override. For example,
                    // "X.mkv" becoming "X (2).mkv" is stored as the name when keeping location,
                    // otherwise as the full path.
                    var proposedRows = MediaRenameService.CreatePreview(
                        _candidates, options, excluded, token, overrides, addSuffix: true);
                    var originalPaths = currentRows.ToDictionary(
                        row => row.CurrentPath, row => row.ProposedPath, StringComparer.OrdinalIgnoreCase);
                    var updated = proposedRows
                        .Where(row => !row.Source.IsAssociated &&
                            originalPaths.GetValueOrDefault(row.CurrentPath) != row.ProposedPath)
                        .ToDictionary(row => row.CurrentPath,
                            row => options.KeepLocation ? row.ProposedName : row.ProposedPath,
                            StringComparer.OrdinalIgnoreCase);
                    return Task.FromResult((proposedRows, updated));
                }, cancellationToken: request.Token).ConfigureAwait(true);
            // A newer run or a closed dialog makes these results stale, so nothing is applied.
            if (_closed || generation != _generation) return;
            _rows = rows.ToList();
            foreach (var (path, proposedName) in updatedOverrides)
                _overrides[path] = proposedName;
            // New overrides may change the row the detail view was showing, so that selection is
            // cleared.
            if (updatedOverrides.Count > 0) _detailPath = null;
            _validPreview = true; _previewHeader.Text = L("Aperçu du résultat");
            ShowRows(_rows);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are shown only for the latest run; earlier rows are replaced by the initial
            // list.
            if (!_closed && generation == _generation)
            {
                ShowInitialRows();
                _previewHeader.Text = L("Aperçu du résultat — à corriger");
                _summary.Text = L("Aperçu impossible : ") + L(ex.Message);
            }
        }
        finally
        {
            // A newer run may already have replaced _request, so it is cleared only if it still
            // holds this run's source.
            if (ReferenceEquals(_request, request)) _request = null;
            if (!_closed && generation == _generation)
            {
                _busy = false;
                if (_validPreview) UpdateSummary();
                UpdateLiveResult();
            }
        }
    }

    /// <summary>
    /// Approval requires an idle dialog, a valid preview, an enabled apply button and no open
    /// option panel.
    /// </summary>
    private async Task ApproveAsync()
    {
        if (_closed || _busy || !_validPreview || !_apply.IsEnabled || _activeOption is not null) return;
        // Bumping the generation also makes any in-flight preview discard its results.
        int generation = ++_generation;
        // The included rows are copied, so a later preview cannot alter the set being verified and
        // returned.
        var approved = _rows.Where(row => row.Included).Select(MediaRenameService.CopyRow).ToArray();
        using var request = new CancellationTokenSource();
        _request = request;
        _busy = true; _apply.IsEnabled = false;
        _summary.Text = L("Vérification des fichiers avant confirmation…");
        try
        {
            bool current = await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.preview.recheck",
                BackgroundWorkPriority.Visible, BackgroundResource.Disk,
                token => Task.FromResult(MediaRenameService.ApprovedPreviewStillMatches(approved, token)),
                cancellationToken: request.Token);
            if (_closed || generation != _generation) return;
            if (current)
            {
                // In simulation mode the check runs but nothing is approved.
                if (On("simulation")) return;
                var executable = approved.Where(row => row.CanApply).ToArray();
                // Stops unless at least one row can be applied and every row that cannot is
                // "Inchangé".
                if (executable.Length == 0 || approved.Any(row => !row.CanApply && row.Status != "Inchangé")) return;
                var confirm = new ConfirmCloseDialog("Valider le renommage",
                    LocalizationService.Format("Appliquer {0} renommage(s) ?", executable.Length),
                    "Une sauvegarde et une entrée du journal seront créées. Annulation possible tant que les chemins restent disponibles.",
                    executable.Length == 1 ? "Confirmer le renommage" : LocalizationService.Format("Renommer {0} éléments", executable.Length),
                    false);
                confirm.SetReturnAction();
                confirm.SetStructuredDetails(RenameConfirmationDetails.Create(executable), 1040, 720);
                if (SecondaryWindowService.ShowDialog(confirm, this) != true) return;
                // The modal dialog can outlast other changes, so the dialog state and generation
                // are checked again.
                if (_closed || generation != _generation) return;
                ApprovedRows = approved;
                // Setting DialogResult closes the dialog, and the caller reads ApprovedRows.
                DialogResult = true;
                return;
            }
            // The check failed, so a fresh preview is built. That run bumps the generation exactly
            // once, so generation + 1 means nothing newer has started and the warning belongs on
            // this summary.
            await GeneratePreviewAsync().ConfigureAwait(true);
            if (!_closed && _generation == generation + 1)
                _summary.Text = L("Les fichiers ou les destinations ont changé. Vérifiez le nouvel aperçu avant de confirmer.") + "\n" + _summary.Text;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!_closed && generation == _generation)
            {
                // A failed verification leaves no preview that may be applied.
                _validPreview = false;
                _summary.Text = L("Vérification impossible : ") + L(ex.Message);
            }
        }
        finally
        {
            if (ReferenceEquals(_request, request)) _request = null;
            // After a fallback preview the generation has moved on, so _busy was already reset by
            // that run.
            if (!_closed && generation == _generation)
            {
                _busy = false;
                if (_validPreview) UpdateSummary();
            }
        }
    }

    /// <summary>
    /// Builds the summary line and the apply button state from the included rows.
    /// </summary>
    private void UpdateSummary()
    {
        if (!_validPreview) { _apply.IsEnabled = false; return; }
        var changed = _rows.Where(row => row.Included).ToArray();
        int files = changed.Count(row => !row.Source.IsDirectory);
        int folders = changed.Length - files;
        int readyFiles = changed.Count(row => row.CanApply && !row.Source.IsDirectory);
        int readyFolders = changed.Count(row => row.CanApply && row.Source.IsDirectory);
        int unchanged = changed.Count(row => row.Status == "Inchangé");
        // A conflict is any included row that is neither ready nor unchanged; 5 included, 3 ready
        // and 1 unchanged gives 1 conflict, which disables apply.
        int conflicts = changed.Length - readyFiles - readyFolders - unchanged;
        // Followers are non-folder members counted under folder rows.
        int followers = changed.Sum(row => row.FolderMembers.Count(member => !member.IsDirectory));
        int sourceCount = On("folders") ? folders : files;
        _summary.Text = LocalizationService.Format(On("folders") ? "{0} dossier(s) sélectionné(s)" : "{0} fichier(s) sélectionné(s)", sourceCount)
            + " · " + LocalizationService.Format("{0} prêt(s) · {1} inchangé(s) · {2} conflit(s)",
                readyFiles + readyFolders, unchanged, conflicts);
        if (followers > 0)
            _summary.Text += " · " + LocalizationService.Format("{0} fichier(s) suivent leur dossier", followers);
        int missing = CurrentSources().Count(source => source.MissingSource);
        if (missing > 0)
            _summary.Text += " · " + LocalizationService.Format("{0} introuvable(s), exclu(s)", missing);
        if (_rows.Count == 0) _summary.Text += "\n" + L("Aucun élément pour ce mode.");
        else if (On("simulation")) _summary.Text += "\n" + L("Simulation active. Désactivez-la dans Paramètres › Simulation et validation pour renommer.");
        if (_activeOption is not null) _summary.Text += "\n" + L("Fermez le panneau pour vérifier le résultat Avant / Après.");
        // Folder counts take precedence over file counts in the button label.
        _apply.Content = readyFolders > 0
            ? (readyFolders == 1 ? L("Renommer le dossier") : LocalizationService.Format("Renommer {0} dossiers", readyFolders))
            : (readyFiles == 1 ? L("Renommer le fichier") : readyFiles > 1
                ? LocalizationService.Format("Renommer {0} fichiers", readyFiles) : L("Renommer"));
        // Apply needs an idle dialog, simulation off, no open panel, at least one ready row and
        // zero conflicts.
        _apply.IsEnabled = !_busy && !On("simulation") && _activeOption is null && readyFiles + readyFolders > 0 && conflicts == 0;
    }

    /// <summary>
    /// Loads saved templates and their stored presentations in the background, then fills the
    /// preset list with the built-in choices followed by the saved ones.
    /// </summary>
    private async Task LoadPresetsAsync(MediaRenamePreset initial = MediaRenamePreset.Custom, string? selectedId = null)
    {
        var saved = await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.templates",
            BackgroundWorkPriority.Warm, default(BackgroundResource),
            _ => Task.FromResult(MediaRenameTemplateStore.Load()));
        var presentations = await BackgroundTaskScheduler.Shared.ScheduleAsync("rename.template.presentation",
            BackgroundWorkPriority.Warm, BackgroundResource.DatabaseRead,
            _ => Task.FromResult(MediaRenamePreferenceStore.LoadTemplatePresentations()));
        if (_closed) return;
        var choices = new List<PresetChoice>
        {
            new(MediaRenamePreset.Movie, L("Film")), new(MediaRenamePreset.Series, L("Série")),
            new(MediaRenamePreset.AnimeSeasons, L("Anime — saisons")),
            new(MediaRenamePreset.AnimeAbsolute, L("Anime — numérotation absolue")),
            new(MediaRenamePreset.Custom, L("Personnalisé"))
        };
        // A stored presentation is attached only if its pattern equals the template's current
        // pattern, so a presentation left over from an edited template is dropped.
        choices.AddRange(saved.Select(item => new PresetChoice(
            MediaRenamePreset.Custom, item.Name, item.Id, item.Pattern,
            presentations.TryGetValue(item.Id, out var presentation)
                && presentation.Pattern == item.Pattern ? presentation : null)));
        // The flag stays raised while the list and selection are assigned, and is lowered in
        // finally even if assignment throws.
        _loadingPresets = true;
        try
        {
            _preset.ItemsSource = choices;
            // Without an id, the built-in entry for the initial preset with a null Id is selected;
            // with an id, the saved template with that id is. No match leaves nothing selected.
            _preset.SelectedItem = choices.FirstOrDefault(item => selectedId is null
                ? item.Value == initial && item.Id is null
                : item.Id == selectedId);
        }
        finally { _loadingPresets = false; }
        SchedulePreferenceSave();
    }
}
