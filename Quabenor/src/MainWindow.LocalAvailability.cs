/*
 * Keeps the main window's local-availability indicators current for the detail media, the
 * displayed person, the selected library's summary and the open details dialog. Each Queue method
 * first shows a peeked or persisted result, then starts an async evaluation through the background
 * scheduler or the local availability service. Every run captures a generation counter, and
 * usually a cancellation token or the selected object, and drops its result if these no longer
 * match when it finishes. SetLocalAvailabilityText is the shared sink: it renders a result into a
 * TextBlock and forwards changed results into the open details dialog. The completion methods run
 * LocalDataCompletionService for a library and then re-queue the summary so the indicator shows
 * the completed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FusePlayer.Models;
using FusePlayer.Services;
using System.Threading;

namespace FusePlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Re-evaluates whatever the open details dialog shows. It evaluates a person when
        /// _localAvailabilityDetailsPersonId is positive and otherwise the media at
        /// _localAvailabilityDetailsMediaPath. It then pushes the result into that same dialog
        /// instance. forceApply lets a caller apply the result even after a newer refresh has
        /// started.
        /// </summary>
        private async Task RefreshOpenLocalAvailabilityAsync(bool forceApply = false)
        {
            // The dialog is captured here so the ReferenceEquals checks after the await can tell
            // whether it was closed or replaced in the meantime.
            LocalAvailabilityDialog? dialog = _localAvailabilityDetailsDialog;
            if (dialog is null || _isClosing)
                return;
            // Each call bumps the shared generation, so only the latest refresh passes the
            // generation test unless forceApply is set.
            int generation = ++_localDialogAvailabilityGeneration;
            int personId = _localAvailabilityDetailsPersonId;
            string? path = _localAvailabilityDetailsMediaPath;
            // A person dialog always uses the interface language. A media dialog uses the selected
            // library's language, falling back to the interface language when no library is
            // selected.
            string language = personId > 0 ? _interfaceLanguage : _selectedMediaLibrary?.Language ?? _interfaceLanguage;
            using IDisposable dialogElement = BackgroundTaskScheduler.EnterElementScope(
                personId > 0
                    ? BackgroundTaskElementResolver.Person(personId, LibraryPersonNameText.Text, "")
                    : TmdbMetadataService.DisplayElement(_libraryDetailMetadata, path!));
            // The library file list is snapshotted into a case-insensitive set before scheduling,
            // so the scheduled work never reads the live field.
            HashSet<string> files = _libraryAllFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The lambda is handed to the background scheduler as visible-priority disk work,
                // and its evaluation is awaited here.
                LocalAvailabilityResult result = await _backgroundTaskScheduler.Schedule(
                    "local-availability.dialog",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Disk,
                    _ =>
                    {
                        // The person branch reloads the person's metadata in the chosen language
                        // and asks for a refreshed evaluation.
                        if (personId > 0)
                        {
                            return _localAvailability.EvaluatePerson(
                                personId,
                                _mediaRepository.LoadPerson(personId, language)?.Metadata,
                                refresh: true,
                                language: language);
                        }
                        // Media metadata is looked up by path, and the result is null when the
                        // repository has nothing for that file.
                        TmdbMediaMetadata? detailMetadata = _mediaRepository.LoadForFiles([path!]).GetValueOrDefault(path!);
                        // The series id is SeriesTmdbId when set, otherwise the item's own TmdbId
                        // if it is a "tv" record, otherwise 0. For example, an episode with
                        // SeriesTmdbId 42 gives 42, a tv record with TmdbId 7 and no series id
                        // gives 7, and a movie gives 0.
                        int seriesId = detailMetadata?.SeriesTmdbId ?? (detailMetadata?.MediaType == "tv" ? detailMetadata.TmdbId : 0);
                        // Series members are kept only when their file is in the library snapshot.
                        // An empty snapshot disables this filter, so every member is kept.
                        TmdbMediaMetadata[] members = seriesId > 0
                            ? _mediaRepository.LoadSeriesMembers(seriesId)
                                .Where(member => files.Count == 0 || files.Contains(member.FilePath)).ToArray()
                            : [];
                        return _localAvailability.EvaluateMedia(
                            detailMetadata,
                            path!,
                            language,
                            members);
                    });
                // The result is dropped if the window is closing, if the dialog was replaced, or
                // if a newer refresh started and forceApply is false.
                if (!_isClosing && (forceApply || generation == _localDialogAvailabilityGeneration) && ReferenceEquals(dialog, _localAvailabilityDetailsDialog))
                    dialog.UpdateResult(result);
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("LOCAL_DATA_REVALIDATION_FAILED", ex.ToString());
                // On failure the dialog keeps its previous result, copied with a record 'with'
                // expression, and only the explanation text is replaced with the failure message.
                if (!_isClosing && ReferenceEquals(dialog, _localAvailabilityDetailsDialog))
                    dialog.UpdateResult(dialog.Result with { Explanation = "La réévaluation a échoué : " + ex.Message });
            }
        }
        /// <summary>
        /// Resolves which portrait file to show for a person and reloads the portrait image only
        /// when something changed. generation must match _libraryPersonViewGeneration at the end,
        /// or the work is discarded.
        /// </summary>
        private async Task RefreshDisplayedPersonPortraitAsync(int personId, int generation)
        {
            using IDisposable scope = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Person(personId, LibraryPersonNameText.Text, "Portrait"));
            try
            {
                // The resolver gets the currently displayed path and an image-validity check, and
                // it runs as visible-priority disk work on the background scheduler.
                TmdbPersonStore.PortraitResolution portrait = await _backgroundTaskScheduler.Schedule(
                    "actor.portrait-resolution",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Disk,
                    _ => _mediaRepository.ResolvePersonPortrait(
                        personId,
                        _interfaceLanguage,
                        _libraryPersonDisplayedPortraitPath,
                        path => _localAvailability.ImageValid(path)));
                // Nothing is touched if the person view was rebuilt, a different person is shown,
                // or the person panel is no longer visible.
                if (_isClosing || generation != _libraryPersonViewGeneration || personId != _libraryPersonTmdbId || LibraryPersonDetailsPanel.Visibility != Visibility.Visible)
                    return;
                // Interlocked.Exchange both reads and clears the dirty flag. The reload is skipped
                // only when the flag was clear, the path is unchanged and an image is already in
                // the border.
                if (Interlocked.Exchange(ref _personPortraitAssetDirty, 0) == 0
                    && portrait.Path == _libraryPersonDisplayedPortraitPath
                    && LibraryPersonPortraitBorder.Child is not null)
                    return;
                _libraryPersonDisplayedPortraitPath = portrait.Path;
                // A new portrait generation is taken and the old image is removed before loading.
                // Both generation values are passed to the loader.
                int imageGeneration = ++_libraryPersonPortraitGeneration;
                LibraryPersonPortraitBorder.Child = null;
                if (portrait.Path is not null)
                    await LoadLibraryPersonPortraitAsync(portrait.Path, generation, imageGeneration);
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("PERSON_PORTRAIT_DISPLAY_ERROR", ex.ToString());
            }
        }
        /// <summary>
        /// Starts the availability check for the media shown in the library detail panel. It first
        /// shows a persisted or peeked result, then launches EvaluateMediaAvailabilityAsync over
        /// the library's files. Any earlier run for this panel is cancelled, and its generation is
        /// superseded.
        /// </summary>
        private void QueueMediaAvailability(string path, TmdbMediaMetadata? metadata)
        {
            if (_isClosing || LibraryDetailLocalAvailabilityText is null)
                return;
            // The previous run's token source is cancelled and disposed, then replaced. The new
            // source is linked to the application's startup cancellation, so shutdown also cancels
            // the run.
            int generation = ++_localMediaAvailabilityGeneration;
            _localMediaAvailabilityCancellation?.Cancel();
            _localMediaAvailabilityCancellation?.Dispose();
            _localMediaAvailabilityCancellation = CancellationTokenSource.CreateLinkedTokenSource(ApplicationStartup.Cancellation);
            CancellationToken cancellationToken = _localMediaAvailabilityCancellation.Token;
            string language = _selectedMediaLibrary?.Language ?? _interfaceLanguage;
            var selectedLibrary = _selectedMediaLibrary;
            string? libraryKey = selectedLibrary is null ? null : LibraryIndexStore.GetLibraryKey(selectedLibrary);
            // The shown text is kept only if the last render was for the same path (compared
            // case-insensitively), the same language and the same library key. Any change hides
            // the text and clears its Tag, so a stale value is not shown for the new selection.
            bool initialStateRetained = string.Equals(_availabilityRenderedMediaPath, path, StringComparison.OrdinalIgnoreCase)
                && _availabilityRenderedMediaLanguage == language
                && _availabilityRenderedMediaLibrary == libraryKey;
            if (!initialStateRetained)
            {
                _availabilityRenderedMediaPath = path;
                _availabilityRenderedMediaLanguage = language;
                _availabilityRenderedMediaLibrary = libraryKey;
                LibraryDetailLocalAvailabilityText.Tag = null;
                LibraryDetailLocalAvailabilityText.Visibility = Visibility.Hidden;
            }
            // The series id is derived with the same rule as in the dialog refresh: SeriesTmdbId,
            // else TmdbId for "tv", else 0.
            int seriesId = metadata?.SeriesTmdbId ?? (metadata?.MediaType == "tv" ? metadata.TmdbId : 0);
            var seriesMetadata = seriesId > 0
                ? _libraryMetadataByFile.Values.Where(item => item.SeriesTmdbId == seriesId).ToArray()
                : [];
            // For a series with no members in _libraryMetadataByFile there is no peek. Otherwise
            // PeekMedia receives the number of series members found, which is 0 for non-series
            // media.
            var initialResult = seriesId > 0 && seriesMetadata.Length == 0
                ? null
                : _localAvailability.PeekMedia(path, seriesMetadata.Length, language);
            // A persisted library validation takes precedence over the peek, but only when the
            // render state was reset and a library is selected.
            if (!initialStateRetained && libraryKey is not null)
            {
                var persistedResult = _localAvailability.PeekMediaValidation(libraryKey, path, language);
                if (persistedResult is not null)
                {
                    // The persisted result is rendered with an empty item list. Clearing Tag and
                    // forcing the arrow cursor afterwards overrides what SetLocalAvailabilityText
                    // set, so this value does not behave as clickable.
                    SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, new LocalAvailabilityResult(
                        persistedResult.State, [], persistedResult.Explanation));
                    LibraryDetailLocalAvailabilityText.Tag = null;
                    LibraryDetailLocalAvailabilityText.Cursor = Cursors.Arrow;
                }
                else if (initialResult is not null)
                {
                    SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, initialResult);
                }
            }
            else if (initialResult is not null)
            {
                SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, initialResult);
            }
            // This flag tells the knownMediaResult callback that a validation is in progress. The
            // evaluation's finally block clears it.
            _isLocalMediaValidationRunning = true;
            // The whole library list is evaluated when the path belongs to it. Otherwise only the
            // path itself is evaluated, as a one-element array.
            string[] selectedFiles = _libraryAllFiles.Contains(path, StringComparer.OrdinalIgnoreCase)
                ? _libraryAllFiles
                : [path];
            // For a path outside the library list, the library key is dropped, so the evaluation
            // is not attributed to the selected library.
            if (selectedFiles.Length == 1 && selectedFiles[0] == path
                && !_libraryAllFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
                libraryKey = null;
            // The task is not awaited; EvaluateMediaAvailabilityAsync handles its own exceptions
            // and cancellation.
            _ = EvaluateMediaAvailabilityAsync(
                path, metadata, language, generation, selectedFiles,
                libraryKey, _selectedMediaLibrary?.Name ?? "", cancellationToken);
        }
        /// <summary>
        /// Runs the library-wide evaluation with detailPath set to the detail media. It renders
        /// intermediate known results through the dispatcher as they are reported, then renders the
        /// final MediaResult. generation ties each UI write to the QueueMediaAvailability call that
        /// started it.
        /// </summary>
        private async Task EvaluateMediaAvailabilityAsync(string path, TmdbMediaMetadata? metadata, string language, int generation, IReadOnlyCollection<string> selectedFiles, string? libraryKey, string libraryName, CancellationToken cancellationToken)
        {
            using IDisposable detailElement = BackgroundTaskScheduler.EnterElementScope(TmdbMetadataService.DisplayElement(metadata!, path));
            try
            {
                // Offscreen priority is used here, unlike the visible-priority dialog and person
                // checks.
                var evaluation = await _localAvailability.EvaluateLibraryAsync(
                    selectedFiles,
                    language,
                    _backgroundTaskScheduler,
                    BackgroundWorkPriority.Offscreen,
                    cancellationToken,
                    libraryKey: libraryKey!,
                    libraryName: libraryName,
                    detailPath: path,
                    knownMediaResult: known =>
                    {
                        // The callback exits early when nothing should be posted, and otherwise
                        // posts to the Dispatcher at Background priority. The same conditions are
                        // rechecked inside the posted action because the state can change before
                        // it runs.
                        if (_isClosing || cancellationToken.IsCancellationRequested
                            || Dispatcher.HasShutdownStarted)
                            return;
                        _ = Dispatcher.BeginInvoke(
                            DispatcherPriority.Background,
                            () =>
                            {
                                // A report from a superseded run, or one arriving after this run's
                                // finally block cleared the running flag, is ignored.
                                if (_isClosing || cancellationToken.IsCancellationRequested
                                    || generation != _localMediaAvailabilityGeneration
                                    || !_isLocalMediaValidationRunning)
                                    return;
                                // A null report means "checking". It is rendered only when the
                                // text is not visible, so it never overwrites a result already on
                                // screen.
                                if (known is not null
                                    || LibraryDetailLocalAvailabilityText.Visibility != Visibility.Visible)
                                    SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, known);
                            });
                    });
                // The final result is applied only if this is still the latest run and the detail
                // panel still shows the same path, compared case-insensitively.
                if (!_isClosing && generation == _localMediaAvailabilityGeneration
                    && string.Equals(_libraryDetailMediaPath, path, StringComparison.OrdinalIgnoreCase))
                    SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, evaluation.MediaResult);
            }
            catch (OperationCanceledException)
            {
                // The selected media changed or the application is closing.
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
                // The error text is shown only when nothing is visible, so an earlier good result
                // is not replaced by an error.
                if (!_isClosing && generation == _localMediaAvailabilityGeneration
                    && LibraryDetailLocalAvailabilityText.Visibility != Visibility.Visible)
                    SetLocalAvailabilityText(LibraryDetailLocalAvailabilityText, new LocalAvailabilityResult(
                        LocalAvailabilityState.Error, [],
                        "La revérification locale a échoué : " + ex.Message));
            }
            finally
            {
                // Only the latest run clears the running flag. An older run finishing late must
                // not mark a newer run as stopped.
                if (generation == _localMediaAvailabilityGeneration)
                    _isLocalMediaValidationRunning = false;
            }
        }
        /// <summary>
        /// Shows the displayed person's availability. A peeked result ends the work immediately;
        /// otherwise a background evaluation is started. Persons with a TmdbId of zero or less are
        /// skipped.
        /// </summary>
        private void QueuePersonAvailability(TmdbPersonMetadata person)
        {
            if (_isClosing || LibraryPersonLocalAvailabilityText is null || person.TmdbId <= 0)
                return;
            int generation = ++_localPersonAvailabilityGeneration;
            // When the person changes, the Tag is cleared, so the previous person's result is no
            // longer treated as already shown.
            if (_availabilityRenderedPersonId != person.TmdbId)
            {
                _availabilityRenderedPersonId = person.TmdbId;
                LibraryPersonLocalAvailabilityText.Tag = null;
            }
            var immediate = _localAvailability.PeekPerson(person.TmdbId, _interfaceLanguage!);
            // A null peek renders "checking" only when no result is held in Tag, so a previous
            // result for the same person stays visible during re-evaluation.
            if (immediate is not null || LibraryPersonLocalAvailabilityText.Tag is null)
                SetLocalAvailabilityText(LibraryPersonLocalAvailabilityText, immediate);
            if (immediate is not null)
                return;
            _ = EvaluatePersonAvailabilityAsync(person, generation);
        }
        /// <summary>
        /// Loads the person's stored metadata and evaluates it on the background scheduler. The
        /// passed person supplies the id, name and a fallback portrait path.
        /// </summary>
        private async Task EvaluatePersonAvailabilityAsync(TmdbPersonMetadata fallback, int generation)
        {
            using IDisposable personElement = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Person(fallback.TmdbId, fallback.Name, ""));
            try
            {
                LocalAvailabilityResult result = await _backgroundTaskScheduler.Schedule(
                    "local-availability.person",
                    BackgroundWorkPriority.Visible,
                    BackgroundResource.Disk,
                    _ =>
                    {
                        // Loading uses the language from ResolveLanguage, while the evaluation
                        // below receives the raw interface language.
                        TmdbPersonMetadata? loaded = _mediaRepository.LoadPerson(
                            fallback.TmdbId,
                            FusePlayer.Services.TmdbMetadataService.ResolveLanguage(_interfaceLanguage))?.Metadata;
                        return _localAvailability.EvaluatePerson(
                            fallback.TmdbId,
                            loaded,
                            language: _interfaceLanguage,
                            fallbackPortrait: fallback.ProfileLocalPath);
                    });
                // The result is applied only for the latest person request and while the same
                // person is still displayed.
                if (!_isClosing && generation == _localPersonAvailabilityGeneration && _libraryPersonTmdbId == fallback.TmdbId)
                    SetLocalAvailabilityText(LibraryPersonLocalAvailabilityText, result);
            }
            catch (OperationCanceledException)
            {
                // Another person selection or application shutdown superseded this check.
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
            }
        }
        /// <summary>
        /// Renders a result into an availability TextBlock. A null result shows the localized
        /// "checking" label and details. When the result belongs to the open details dialog's
        /// current selection, changed content is also forwarded to that dialog.
        /// </summary>
        private void SetLocalAvailabilityText(TextBlock text, LocalAvailabilityResult? result)
        {
            string label = result?.Label ?? LocalizationService.GetKey("Library.Availability.Checking");
            string details = result?.Details ?? LocalizationService.GetKey("Library.Availability.CheckingDetails");
            // Each property is written only when its value differs, which avoids redundant
            // property changes on repeated updates.
            if (text.Text != label)
                text.Text = label;
            if (!Equals(text.ToolTip, details))
                text.ToolTip = details;
            // Only the Complete state gets the success brush. Every other state, and null, gets
            // the accent brush.
            Brush color = result?.State == LocalAvailabilityState.Complete
                ? ThemeService.Brush("SuccessShade001")
                : ThemeService.Brush("IconAccentBrush");
            if (text.Foreground != color)
                text.Foreground = color;
            text.Visibility = Visibility.Visible;
            // Tag holds the rendered result, and other methods check it to know whether a real
            // result is on screen. The hand cursor marks the text as clickable only when a result
            // exists.
            text.Tag = result;
            text.Cursor = result is null ? Cursors.Arrow : Cursors.Hand;

            // For the person text, the dialog must show the currently displayed person. For the
            // media text, the dialog's path must match the detail path, ignoring case.
            bool sourceMatchesSelection = ReferenceEquals(text, LibraryPersonLocalAvailabilityText)
                ? _localAvailabilityDetailsPersonId == _libraryPersonTmdbId
                : string.Equals(_localAvailabilityDetailsMediaPath, _libraryDetailMediaPath, StringComparison.OrdinalIgnoreCase);
            // The dialog is updated only when this TextBlock is its source and some part of the
            // content differs: details, items, synchronization targets or verification targets.
            // Null target lists are compared as empty.
            if (result is not null && sourceMatchesSelection
                && ReferenceEquals(text, _localAvailabilityDetailsSource)
                && _localAvailabilityDetailsDialog is { } dialog
                && (dialog.Result.Details != result.Details
                || !dialog.Result.Items.SequenceEqual(result.Items)
                || !(dialog.Result.SynchronizationTargets ?? []).SequenceEqual(
                    result.SynchronizationTargets ?? [])
                || !(dialog.Result.VerificationTargets ?? []).SequenceEqual(
                    result.VerificationTargets ?? [])))
                dialog.UpdateResult(result);
        }
        /// <summary>
        /// Schedules the summary evaluation for a library and coalesces requests. While a run for
        /// the same library is active, further calls only set the dirty flag, and that run
        /// re-queues once when it ends.
        /// </summary>
        private void QueueLibraryAvailabilitySummary(
            MediaLibraryData library,
            IReadOnlyCollection<string> files)
        {
            if (_isClosing || LibraryLocalAvailabilityText is null)
                return;
            // For example, three calls during one run for the same library set the flag three
            // times, and this leads to one follow-up run.
            if (_libraryAvailabilityRunning && ReferenceEquals(_availabilityScheduledLibrary, library))
            {
                _libraryAvailabilityDirty = true;
                return;
            }
            int generation = ++_localLibraryAvailabilityGeneration;
            // The previous run is cancelled and superseded by the new generation. This token
            // source is not linked to application shutdown.
            _localLibraryAvailabilityCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _localLibraryAvailabilityCancellation = cancellation;
            _availabilityScheduledLibrary = library;
            _libraryAvailabilityRunning = true;
            _libraryAvailabilityDirty = false;
            // Duplicate paths that differ only in case are collapsed before evaluation.
            string[] totalFiles = files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The text is reset to "checking" only when switching libraries. Re-runs for the same
            // library keep the old summary visible.
            if (!ReferenceEquals(_availabilityRenderedLibrary, library))
            {
                _availabilityRenderedLibrary = library;
                LibraryLocalAvailabilityText.Text = LocalizationService.GetKey("Library.Availability.Checking");
                LibraryLocalAvailabilityText.ToolTip = null;
            }
            var persistedValidation = _localAvailability.PeekLibraryValidation(
                LibraryIndexStore.GetLibraryKey(library),
                library.Language);
            // A persisted validation is shown immediately if one exists. Otherwise the completion
            // button state is set from a null summary.
            if (persistedValidation is not null)
                ApplyLocalValidationView(persistedValidation, checking: false);
            else
                ApplyLocalCompletionButtonState(null);
            _ = EvaluateLibraryAvailabilityAsync(library, totalFiles, generation, cancellation.Token);
        }
        /// <summary>
        /// Evaluates the whole library at offscreen priority. It renders the summary label, tooltip
        /// and completion button state only if this run is still current and its library is still
        /// selected.
        /// </summary>
        private async Task EvaluateLibraryAvailabilityAsync(
            MediaLibraryData library,
            string[] files,
            int generation,
            CancellationToken cancellationToken)
        {
            using IDisposable summaryElement = BackgroundTaskScheduler.EnterElementScope(
                BackgroundTaskElementResolver.Library(LibraryIndexStore.GetLibraryKey(library), library.Name));
            try
            {
                var evaluation = await _localAvailability.EvaluateLibraryAsync(
                    files,
                    library.Language,
                    _backgroundTaskScheduler,
                    BackgroundWorkPriority.Offscreen,
                    cancellationToken,
                    libraryKey: LibraryIndexStore.GetLibraryKey(library),
                    libraryName: library.Name);
                // The result is discarded if the window is closing, a newer run started, or
                // another library is now selected.
                if (_isClosing || generation != _localLibraryAvailabilityGeneration
                    || !ReferenceEquals(_selectedMediaLibrary, library))
                    return;

                LibraryLocalAvailabilityText.Text = evaluation.Summary.Label;
                LibraryLocalAvailabilityText.ToolTip = evaluation.Summary.Details;
                ApplyLocalCompletionButtonState(evaluation.Summary);
            }
            catch (OperationCanceledException)
            {
                // The user selected another library before this check finished.
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
                // On failure, the stored validation is shown with the error message in LastError.
                // Without a stored validation, the "check unavailable" label is shown instead.
                if (generation == _localLibraryAvailabilityGeneration)
                {
                    LocalDataValidationView? stored = _localAvailability.PeekLibraryValidation(
                        LibraryIndexStore.GetLibraryKey(library),
                        library.Language);
                    if (stored is not null)
                        ApplyLocalValidationView(stored with { LastError = ex.Message }, checking: false);
                    else
                        LibraryLocalAvailabilityText.Text = LocalizationService.GetKey("Library.Availability.CheckUnavailable");
                }
            }
            finally
            {
                // Only the latest run releases the running flag and replays a request marked
                // dirty. The replay uses the current _libraryAllFiles, not the files this run
                // received.
                if (generation == _localLibraryAvailabilityGeneration)
                {
                    _libraryAvailabilityRunning = false;
                    if (_libraryAvailabilityDirty && !_isClosing && ReferenceEquals(_selectedMediaLibrary, library))
                        QueueLibraryAvailabilitySummary(library, _libraryAllFiles);
                }
            }
        }
        /// <summary>
        /// Click handler that completes local data for the selected library and reports the outcome
        /// in a toast. _localCompletionRunning blocks a second concurrent run, and the button is
        /// disabled while the completion runs.
        /// </summary>
        private async void LibraryCompleteLocalDataButton_OnClick(object? sender, RoutedEventArgs e)
        {
            if (_localCompletionRunning || _selectedMediaLibrary is not { } library)
                return;
            // Completion requires the safe mode's Synchronization component to be enabled.
            // Otherwise a toast asks the user to re-enable it.
            if (!_safeMode.IsEnabled(SafeModeComponent.Synchronization))
            {
                ShowToast("Réactivez la synchronisation dans le mode sans échec.");
                return;
            }
            string[] files = _libraryAllFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // An empty library returns before the running flag is set.
            if (files.Length == 0)
                return;
            _localCompletionRunning = true;
            LibraryCompleteLocalDataButton.IsEnabled = false;
            try
            {
                BackgroundSchedulerTrace.Event(
                    "LOCAL_DATA_COMPLETION_REQUESTED",
                    $"library={library.Name} files={files.Length}");
                // This call receives no cancellation token. An OperationCanceledException is still
                // caught below and reported as a suspended or cancelled check.
                var result = await LocalDataCompletion.CompleteLibraryAsync(
                    LibraryIndexStore.GetLibraryKey(library),
                    library.Name,
                    library.Language,
                    files);
                if (!_isClosing)
                    ShowToast(result.Message);
                BackgroundSchedulerTrace.Event(
                    "LOCAL_DATA_COMPLETION_COMPLETE",
                    $"library={library.Name} failed={result.Failed} incomplete={result.Summary?.Incomplete}");
            }
            catch (OperationCanceledException)
            {
                if (!_isClosing)
                    ShowToast("Vérification suspendue ou annulée; consulter les tâches en arrière-plan.");
            }
            catch (Exception ex)
            {
                UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
                ShowToast(LocalizationService.Format("Impossible de compléter les données locales : {0}", ex.Message));
            }
            finally
            {
                // The running flag is reset whatever the outcome. The summary is re-queued so the
                // indicator reflects the completed data while the same library is still selected.
                _localCompletionRunning = false;
                if (!_isClosing && ReferenceEquals(_selectedMediaLibrary, library))
                    QueueLibraryAvailabilitySummary(library, _libraryAllFiles);
            }
        }
        /// <summary>
        /// Starts a delayed, non-awaited completion of the library's local data on the thread pool.
        /// It does nothing when there are no files or synchronization is disabled in safe mode.
        /// </summary>
        private void QueueOpportunisticLocalDataCompletion(
            MediaLibraryData library,
            IReadOnlyCollection<string> files)
        {
            if (_isClosing || files.Count == 0
                || !_safeMode.IsEnabled(SafeModeComponent.Synchronization))
                return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The 900 ms delay can be cancelled by application shutdown. After it, the run
                    // is abandoned if the window is closing, a TMDB synchronization is in
                    // progress, or the library is no longer selected.
                    await Task.Delay(900, ApplicationStartup.Cancellation);
                    if (_isClosing || _tmdbSynchronizationInProgress || !ReferenceEquals(_selectedMediaLibrary, library))
                        return;
                    // The completion itself gets CancellationToken.None, so once started it is not
                    // cancelled by shutdown.
                    var result = await LocalDataCompletion.CompleteLibraryAsync(
                        LibraryIndexStore.GetLibraryKey(library),
                        library.Name,
                        library.Language,
                        files,
                        CancellationToken.None);
                    // The summary refresh is marshalled back to the UI thread through the
                    // Dispatcher, because QueueLibraryAvailabilitySummary touches UI elements and
                    // shared state.
                    if (!_isClosing && ReferenceEquals(_selectedMediaLibrary, library))
                        await Dispatcher.InvokeAsync(
                            () => QueueLibraryAvailabilitySummary(library, _libraryAllFiles),
                            DispatcherPriority.Background);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
                }
            });
        }
        /// <summary>
        /// Like the opportunistic completion, but it completes the association for the given
        /// persisted metadata. If the completion returns a summary, it also restarts the detail
        /// panel's media check.
        /// </summary>
        private void QueueAssociatedMediaLocalDataCompletion(
            MediaLibraryData library,
            IReadOnlyCollection<string> files,
            IReadOnlyCollection<TmdbMediaMetadata> persisted)
        {
            if (_isClosing || !_safeMode.IsEnabled(SafeModeComponent.Synchronization)
                || persisted.Count == 0)
                return;
            // The service and the library's key, name and language are read before Task.Run, so
            // the background work uses these captured values.
            LocalDataCompletionService completion = LocalDataCompletion;
            string libraryKey = LibraryIndexStore.GetLibraryKey(library);
            string name = library.Name;
            string language = library.Language;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(900, ApplicationStartup.Cancellation);
                    if (_isClosing || _tmdbSynchronizationInProgress || !ReferenceEquals(_selectedMediaLibrary, library))
                        return;
                    var result = await completion.CompleteAssociationAsync(
                        libraryKey,
                        name,
                        language,
                        files,
                        persisted,
                        CancellationToken.None);
                    if (!_isClosing && ReferenceEquals(_selectedMediaLibrary, library))
                    {
                        // Unlike the opportunistic path, this one re-queues the summary with the
                        // files passed in, not the current _libraryAllFiles.
                        await Dispatcher.InvokeAsync(() =>
                            QueueLibraryAvailabilitySummary(library, files),
                            DispatcherPriority.Background);
                        if (result.Summary is not null)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (LibraryDetailLocalAvailabilityText is null)
                                    return;
                                // Clearing Tag and collapsing the text means a later "checking"
                                // report from the knownMediaResult callback will be rendered,
                                // because the text is no longer visible.
                                LibraryDetailLocalAvailabilityText.Tag = null;
                                LibraryDetailLocalAvailabilityText.Visibility = Visibility.Collapsed;
                                if (!string.IsNullOrWhiteSpace(_libraryDetailMediaPath))
                                    QueueMediaAvailability(
                                        _libraryDetailMediaPath,
                                        _libraryDetailMetadata);
                            }, DispatcherPriority.Background);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    UiPerformanceTrace.Event("LOCAL_DATA_ERROR", ex.ToString());
                }
            });
        }
    }
}
