/*
 * Keeps the dialog's list of performance events in step with a new array while reusing existing
 * row objects, and drives a details text box, clipboard copy, keyboard shortcuts and a scrollable
 * tooltip for the selected or hovered row. Tooltip state lives in three fields (owner, tip,
 * viewport) that ClosePerformanceEventToolTip clears together, and every close path goes through
 * it. The second half runs portable transfer export and import. Both check readiness before and
 * after the file dialog, require PrepareBackupRequested to succeed, then hand a body to
 * RunPortableTransferAsync. Import also reads and inspects the package off the UI thread, asks for
 * destinations and confirmation, commits, then shuts the application down.
 */
using FusePlayer.Models;
using FusePlayer.Services;
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QRCoder;

namespace FusePlayer
{
    public partial class LibrarySettingsDialog
    {
        /// <summary>
        /// Reconciles _performanceRows with next in place, so rows whose event survives keep their
        /// object identity and therefore their containers and selection.
        /// </summary>
        private void UpdatePerformanceEventRows(PerformanceEvent[] next)
        {
            // When the rows already hold exactly next, in order, nothing is touched.
            if (_performanceRows.Count == next.Length &&
                _performanceRows.Select(row => row.Event).SequenceEqual(next))
                return;

            var selected = PerformanceEventsList.SelectedItem as PerformanceEventRow;
            // Counts each event's occurrences so duplicates are matched by multiplicity: if next
            // holds A twice and the rows hold A three times, the first two A rows stay and the
            // third is removed.
            var remaining = next.GroupBy(item => item).ToDictionary(group => group.Key, group => group.Count());
            // Raised for the whole edit and lowered in finally, so it is reset even if a
            // collection change throws.
            _updatingPerformanceRows = true;
            try
            {
                // First pass drops rows that next no longer needs; i advances only when a row is
                // kept, because RemoveAt shifts the following row into index i.
                for (int i = 0; i < _performanceRows.Count;)
                {
                    var row = _performanceRows[i];
                    if (remaining.TryGetValue(row.Event, out int count) && count > 0)
                    {
                        remaining[row.Event] = count - 1;
                        i++;
                    }
                    else
                    {
                        _performanceRows.RemoveAt(i);
                    }
                }

                // Second pass orders the survivors and inserts missing events. Example: rows [B,
                // A] and next [A, B, C]: at i=0, A is found at 1 and moved to 0, giving [A, B];
                // i=1 already matches; at i=2 a new row for C is inserted.
                for (int i = 0; i < next.Length; i++)
                {
                    if (i < _performanceRows.Count && _performanceRows[i].Event == next[i]) continue;
                    // The search starts after i because index i was just checked and did not
                    // match.
                    int existing = i + 1;
                    while (existing < _performanceRows.Count && _performanceRows[existing].Event != next[i]) existing++;
                    // Move keeps the existing row object, where a remove and insert would replace
                    // its container.
                    if (existing < _performanceRows.Count) _performanceRows.Move(existing, i);
                    else _performanceRows.Insert(i, new PerformanceEventRow(next[i]));
                }

                // If the selected row was removed, a surviving row with an equal event is selected
                // instead, or nothing when none exists.
                if (selected != null && !_performanceRows.Contains(selected))
                    PerformanceEventsList.SelectedItem = _performanceRows.FirstOrDefault(row => row.Event == selected.Event);
            }
            finally
            {
                _updatingPerformanceRows = false;
            }

            // Buttons and details are refreshed only when the selected object actually changed,
            // and only after the update flag is lowered.
            if (!ReferenceEquals(selected, PerformanceEventsList.SelectedItem))
                UpdatePerformanceEventSelection();
        }

        /// <summary>
        /// Enables the details and copy buttons only while a row is selected and hides any earlier
        /// copy message. With no selection the details box closes, and focus returns to the list
        /// only if the box held keyboard focus. Open details follow the new selection.
        /// </summary>
        private void UpdatePerformanceEventSelection()
        {
            var selected = PerformanceEventsList.SelectedItem as PerformanceEventRow;
            _performanceEventDetailsButton.IsEnabled = _performanceEventCopyButton.IsEnabled = selected != null;
            _performanceEventCopyStatus.Visibility = Visibility.Collapsed;
            if (selected is null)
            {
                ClosePerformanceEventDetails(_performanceEventDetails.IsKeyboardFocusWithin);
                return;
            }
            if (_performanceEventDetails.Visibility == Visibility.Visible)
                SetPerformanceEventDetails(selected);
        }

        /// <summary>
        /// Does nothing without a selected row. Opening first dismisses any open tooltip, then
        /// shows the text, moves focus into the box and scrolls it into view.
        /// </summary>
        private void TogglePerformanceEventDetails()
        {
            if (PerformanceEventsList.SelectedItem is not PerformanceEventRow) return;

            if (_performanceEventDetails.Visibility == Visibility.Visible)
            {
                ClosePerformanceEventDetails(restoreFocus: true);
            }
            else
            {
                ClosePerformanceEventToolTip();
                _performanceEventDetails.Visibility = Visibility.Visible;
                _performanceEventDetailsButton.Content = LocalizationService.Get("Masquer le texte complet");
                SetPerformanceEventDetails((PerformanceEventRow)PerformanceEventsList.SelectedItem);
                _performanceEventDetails.Focus();
                _performanceEventDetails.BringIntoView();
            }
        }

        /// <summary>
        /// Resetting the caret and scrolling home makes each new text start at its top instead of
        /// keeping the previous row's scroll position.
        /// </summary>
        private void SetPerformanceEventDetails(PerformanceEventRow selected)
        {
            _performanceEventDetails.Text = selected.FullText;
            _performanceEventDetails.CaretIndex = 0;
            _performanceEventDetails.ScrollToHome();
        }

        /// <summary>
        /// Does nothing when already collapsed. With restoreFocus it focuses the selected row's
        /// container when one has been generated, and otherwise the list itself.
        /// </summary>
        private void ClosePerformanceEventDetails(bool restoreFocus)
        {
            if (_performanceEventDetails.Visibility != Visibility.Visible) return;
            _performanceEventDetails.Visibility = Visibility.Collapsed;
            _performanceEventDetails.Clear();
            _performanceEventDetailsButton.Content = LocalizationService.Get("Voir le texte complet");
            if (restoreFocus && PerformanceEventsList.SelectedItem is object selected &&
                PerformanceEventsList.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem item)
                item.Focus();
            else if (restoreFocus)
                PerformanceEventsList.Focus();
        }

        /// <summary>
        /// Handled in the preview phase so Space and Ctrl+C are consumed before the list's own key
        /// handling. The modifier checks are exact, so for example Ctrl+Shift+C is ignored.
        /// </summary>
        private void PerformanceEventList_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (PerformanceEventsList.SelectedItem is not PerformanceEventRow) return;
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                TogglePerformanceEventDetails();
            }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                CopySelectedPerformanceEvent();
            }
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when the clipboard cannot be opened, for
        /// instance while another process holds it. The status line then shows a retry message
        /// instead of the confirmation.
        /// </summary>
        private void CopySelectedPerformanceEvent()
        {
            if (PerformanceEventsList.SelectedItem is not PerformanceEventRow selected) return;
            try
            {
                Clipboard.SetText(selected.FullText);
                _performanceEventCopyStatus.Text = LocalizationService.Get("Événement copié.");
            }
            catch (ExternalException)
            {
                _performanceEventCopyStatus.Text = LocalizationService.Get("Le presse-papiers est indisponible. Réessayez.");
            }
            _performanceEventCopyStatus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reacts only when the row panel itself is the source. If the preview is neither capped
        /// nor visibly trimmed, setting Handled cancels the tooltip. Otherwise a fresh tooltip
        /// holding the full text is built each time it opens.
        /// </summary>
        private void PerformanceEventToolTip_OnOpening(object sender, ToolTipEventArgs e)
        {
            if (sender is not Panel panel ||
                panel.DataContext is not PerformanceEventRow performanceRow ||
                !ReferenceEquals(e.OriginalSource, panel))
                return;

            if (!performanceRow.PreviewCapped &&
                !panel.Children.OfType<TextBlock>().Any(IsPerformancePreviewTrimmed))
            {
                e.Handled = true;
                return;
            }

            // Any previous tooltip is closed first, so only one owner is tracked at a time.
            ClosePerformanceEventToolTip();
            var body = new TextBlock { Text = performanceRow.FullText, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            var viewport = new ScrollViewer
            {
                Content = body,
                Focusable = false,
                CanContentScroll = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var hint = new TextBlock
            {
                Text = LocalizationService.Get("Maj+molette : défiler dans l’infobulle. Entrée : texte complet."),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            DockPanel.SetDock(hint, Dock.Bottom);
            // The hint is added first and docked at the bottom, so the viewport, as the last
            // child, fills the remaining space.
            var content = new DockPanel();
            content.Children.Add(hint);
            content.Children.Add(viewport);
            var toolTip = new ToolTip { Content = content };
            panel.ToolTip = toolTip;
            StableToolTipPlacementService.SetEnabled(panel, true);
            StableToolTipPlacementService.Prepare(panel);
            StableToolTipPlacementService.SetEnabled(panel, false);
            // These references let the wheel and close handlers reach the open tooltip.
            _performanceTipOwner = panel;
            _performanceTip = toolTip;
            _performanceTipViewport = viewport;
        }

        /// <summary>
        /// Detects overflow by laying the text out again without trimming, using the TextBlock's
        /// font, width and line height. It allows one line more than MaxHeight holds (MaxHeight 36
        /// and LineHeight 18 give MaxLineCount 3), then compares the result with the rendered size
        /// plus one device pixel.
        /// </summary>
        private static bool IsPerformancePreviewTrimmed(TextBlock preview)
        {
            if (preview.Tag as string != "Preview" || !preview.IsVisible || preview.Text.Length == 0 ||
                preview.ActualWidth <= 0 || preview.LineHeight <= 0) return false;
            // PixelsPerDip feeds FormattedText and turns the one-pixel tolerance into DIPs, for
            // example 0.8 DIP at 125% scaling.
            double scale = VisualTreeHelper.GetDpi(preview).PixelsPerDip;
            var measured = new FormattedText(
                preview.Text, LocalizationService.CurrentCulture, preview.FlowDirection,
                new Typeface(preview.FontFamily, preview.FontStyle, preview.FontWeight, preview.FontStretch),
                preview.FontSize, preview.Foreground, scale)
            {
                MaxTextWidth = preview.ActualWidth,
                LineHeight = preview.LineHeight,
                MaxLineCount = (int)Math.Ceiling(preview.MaxHeight / preview.LineHeight) + 1,
                Trimming = TextTrimming.None
            };
            return measured.Height > preview.ActualHeight + 1 / scale ||
                measured.WidthIncludingTrailingWhitespace > preview.ActualWidth + 1 / scale;
        }

        /// <summary>
        /// While the tooltip is open, the pointer is over its owner and the content can scroll,
        /// Shift+wheel scrolls the tooltip instead of the list. One notch (Delta 120) moves 48
        /// DIPs, and Delta -120 raises the offset by 48, scrolling down.
        /// </summary>
        private void PerformanceEventToolTip_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift && _performanceTip is { IsOpen: true } &&
                _performanceTipOwner?.IsMouseOver == true && _performanceTipViewport is { ScrollableHeight: > 0 } viewport)
            {
                viewport.ScrollToVerticalOffset(viewport.VerticalOffset - e.Delta / 120d * 48);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Only the tracked owner's closing releases the shared tooltip state.
        /// </summary>
        private void PerformanceEventToolTip_OnClosing(object sender, ToolTipEventArgs e)
        {
            if (sender == _performanceTipOwner)
                ClosePerformanceEventToolTip();
        }
        /// <summary>
        /// A panel given another data item must not keep a tooltip built for the previous event.
        /// </summary>
        private void PerformanceEventRow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender == _performanceTipOwner)
                ClosePerformanceEventToolTip();
        }
        /// <summary>
        /// An unloaded owner releases the tooltip state so the fields do not point at a detached
        /// panel.
        /// </summary>
        private void PerformanceEventRow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender == _performanceTipOwner)
                ClosePerformanceEventToolTip();
        }

        /// <summary>
        /// Fields are cleared before the tooltip is closed, so handlers triggered by the close find
        /// no owner. The placeholder string keeps the panel's ToolTip non-null, which WPF needs to
        /// raise ToolTipOpening on the next hover.
        /// </summary>
        private void ClosePerformanceEventToolTip()
        {
            var tip = _performanceTip;
            var owner = _performanceTipOwner;
            _performanceTip = null;
            _performanceTipOwner = null;
            _performanceTipViewport = null;
            if (tip != null) tip.IsOpen = false;
            if (owner != null) owner.ToolTip = "…";
        }

        /// <summary>
        /// Supplied by the host; when it is null, the transfer counts as not ready.
        /// </summary>
        public Func<bool>? CanPortableTransferRequested { get; set; }

        private static string PortableText(string key) =>
            LocalizationService.Get(key);

        /// <summary>
        /// Standard file dialog filter: a description, a pipe, then the pattern.
        /// </summary>
        private static string PortableFilter =>
            PortableText("Transfert Quabenor") + " (*.fuzetransfer)|*.fuzetransfer";

        /// <summary>
        /// Shows the close-and-wait notice and returns false unless the host predicate returns
        /// true.
        /// </summary>
        private bool CheckPortableTransferReady()
        {
            if (CanPortableTransferRequested?.Invoke() == true) return true;
            ShowTransferNotice("Transfert entre PC",
                "Fermez le lecteur et attendez la fin des sauvegardes ou de la synchronisation avant le transfert.");
            return false;
        }

        /// <summary>
        /// A non-null _portableTransferCts marks a running transfer, so repeated clicks are
        /// ignored. Readiness is checked again after the modal dialog, since the state may change
        /// while it is open.
        /// </summary>
        private async void ExportPortableTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            if (_portableTransferCts != null || !CheckPortableTransferReady()) return;
            var dialog = new SaveFileDialog
            {
                Title = PortableText("Exporter le transfert Quabenor"),
                Filter = PortableFilter,
                DefaultExt = ".fuzetransfer",
                AddExtension = true,
                FileName = "quabenor-transfert.fuzetransfer",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true
            };
            if (SecondaryWindowService.ShowDialog(dialog, this) != true || !CheckPortableTransferReady()) return;
            if (PrepareBackupRequested?.Invoke() != true)
            {
                ShowTransferNotice("Export impossible", "Les paramètres du PC n’ont pas pu être enregistrés.");
                return;
            }

            await RunPortableTransferAsync(
                "Vérification des fichiers et préparation de l’export…",
                async token =>
                {
                    var sessions = new SessionStore();
                    // Loading sessions and writing the file both run on a pool thread with the
                    // cancellation token. The result reports the associations exported and the
                    // files that could not be verified.
                    var result = await Task.Run(() => QuabenorPortableTransfer.Export(dialog.FileName, sessions.Load(), token), token);
                    // Skips the status update if the dialog was hidden during the export.
                    if (!IsVisible) return;
                    PortableTransferStatus.Text = LocalizationService.Format(
                        "Paramètres exportés · Associations : {0} · Fichiers non vérifiables : {1}",
                        result.Exported,
                        result.Skipped);
                });
        }

        /// <summary>
        /// Follows the same guards as export, then reads, maps and inspects the package and asks
        /// for confirmation before committing.
        /// </summary>
        private async void ImportPortableTransfer_OnClick(object sender, RoutedEventArgs e)
        {
            if (_portableTransferCts != null || !CheckPortableTransferReady()) return;
            var dialog = new OpenFileDialog
            {
                Title = PortableText("Importer le transfert Quabenor"),
                Filter = PortableFilter,
                CheckFileExists = true,
                Multiselect = false
            };
            if (SecondaryWindowService.ShowDialog(dialog, this) != true || !CheckPortableTransferReady()) return;
            if (PrepareBackupRequested?.Invoke() != true)
            {
                ShowTransferNotice("Import impossible", "Les paramètres du PC n’ont pas pu être enregistrés.");
                return;
            }

            await RunPortableTransferAsync("Lecture du fichier de transfert…", async token =>
            {
                var sessions = new SessionStore();
                // The package and the current sessions are loaded together in one background step.
                var (package, current) = await Task.Run(() => (QuabenorPortableTransfer.Read(dialog.FileName), sessions.Load()), token);
                if (!IsVisible || token.IsCancellationRequested) return;
                // A null map means the user cancelled the destination choice.
                var map = SelectPortableDestinations(package, QuabenorPortableTransfer.Folders(current));
                if (map == null)
                {
                    PortableTransferStatus.Text = PortableText("Transfert annulé.");
                    return;
                }
                PortableTransferStatus.Text = PortableText("Vérification des fichiers sur ce PC…");
                var plan = await Task.Run(() => QuabenorPortableTransfer.Inspect(package, current, map, token), token);
                if (!IsVisible || token.IsCancellationRequested) return;
                // Counts distinct file paths, ignoring case, among the candidates not yet present,
                // so several associations for one file count once: "C:\a.mp3" and "c:\A.mp3" give
                // 1.
                int add = plan.Candidates.Where(item => !item.AlreadyExists)
                    .Select(item => item.Metadata.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                string summary = LocalizationService.Format(
                    "À ajouter : {0}\nDéjà présentes : {1}\nConflits conservés : {2}\nFichiers introuvables, non indexés ou différents : {3}\nSans dossier choisi : {4}",
                    add,
                    plan.Existing,
                    plan.Conflicts,
                    plan.MissingOrChanged,
                    plan.NotMapped);
                var confirm = new ConfirmCloseDialog(
                    "Transfert entre PC",
                    plan.Candidates.Count > 0 ? "Importer les paramètres et les associations ?" : "Importer seulement les paramètres ?",
                    summary + "\n\n" + PortableText("Les paramètres transférables de ce PC seront remplacés. Les associations existantes seront conservées. Une sauvegarde de sécurité sera créée, puis Quabenor se fermera."),
                    "Importer",
                    false,
                    false,
                    true,
                    true);
                if (SecondaryWindowService.ShowDialog(confirm, this) != true || !confirm.Confirmed)
                {
                    PortableTransferStatus.Text = PortableText("Transfert annulé.");
                    return;
                }
                // Readiness and backup preparation are checked again after confirmation, because
                // the confirmation dialog may stay open for some time.
                if (!CheckPortableTransferReady() || PrepareBackupRequested?.Invoke() != true)
                {
                    PortableTransferStatus.Text = PortableText("Transfert annulé.");
                    return;
                }

                // Marks the commit phase while the backup and import run.
                _portableTransferCommitting = true;
                PortableTransferStatus.Text = PortableText("Sauvegarde de sécurité et importation…");
                var result = await _backupService.ImportPortableTransferAsync(plan, sessions, token);
                _portableTransferCommitting = false;
                ShowTransferNotice("Transfert terminé", LocalizationService.Format(
                    "Les paramètres ont été importés. Associations ajoutées : {0}. Fichiers écartés après vérification finale : {1}. Rouvrez Quabenor pour charger les données.",
                    result.Imported,
                    result.Retained));
                // The application exits after the notice, and the message tells the user to reopen
                // it to load the imported data.
                Application.Current.Shutdown();
            });
        }
    }
}
