/*
 * Builds a modal confirmation window that lists the media passed to the constructor and reports
 * the user's choice through Confirmed and DialogResult. The constructor fills the list and a count
 * line. Each flag then replaces the title and message and appends to the count line. Confirmation
 * happens only through the confirm button: focus starts on Cancel, Enter cancels and Tab is
 * swallowed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Confirmation avant le retrait de médias du catalogue.
/// Le focus initial est sur « Annuler » : l'utilisateur doit cliquer explicitement pour confirmer.
/// </summary>
public partial class ConfirmMediaDeletionDialog : Window
{
    internal ConfirmMediaDeletionDialog(IReadOnlyList<MediaDeletionPreview> media,
        bool catalogueEntryRemoval = false,
        bool metadataRemoval = false)
    {
        InitializeComponent();
        SecondaryWindowService.SetContentViewport(this, DetailsViewport);
        // ToArray copies the list, so the bound items do not follow later changes to the caller's
        // list.
        MediaItems.ItemsSource = media.ToArray();
        // Only a count of exactly one gets the singular text; 0 or 2 take the plural wording with
        // the count formatted as N0.
        FileCountText.Text = media.Count == 1
            ? LocalizationService.Get("1 fichier sera retiré du catalogue Quabenor.")
            : LocalizationService.Format("{0:N0} fichiers seront retirés du catalogue Quabenor.",
                media.Count);
        if (catalogueEntryRemoval)
        {
            Title = DialogTitleText.Text =
                "Confirmer la suppression des entrées";
            ConfirmationMessageText.Text =
                "Ces anciennes entrées ne représentent plus des médias que vous " +
                "souhaitez conserver dans le catalogue Quabenor. Seules leurs données " +
                "de catalogue seront retirées ; aucun fichier physique, notamment " +
                "un nouveau fichier trouvé sur le disque, ne sera supprimé.";
            // The appended wording comes from CatalogueRemovalOutcome for this count and is filled
            // with the same number.
            FileCountText.Text += " " + LocalizationService.Format(
                CatalogueRemovalOutcome.MessageFormatForCount(media.Count),
                media.Count);
        }
        // This block runs after catalogueEntryRemoval, so with both flags set it overwrites that
        // title and message but appends its count text after the earlier addition.
        if (metadataRemoval)
        {
            Title = DialogTitleText.Text = "Confirmer la suppression des métadonnées";
            ConfirmationMessageText.Text =
                $"{LocalizationService.Get(media.Count == 1 ? "Supprimer les métadonnées de cette entrée ?" : "Supprimer les métadonnées de ces entrées ?")} " +
                LocalizationService.Get("Les données correspondantes seront retirées du catalogue Quabenor. Aucun fichier physique ne sera supprimé. Les autres médias, les fiches acteurs, les images et les caches partagés sont conservés.");
            FileCountText.Text +=
                $" {(media.Count == 1 ? LocalizationService.Get("1 entrée Quabenor sera retirée.") : LocalizationService.Format("{0:N0} entrées Quabenor seront retirées.", media.Count))} " +
                LocalizationService.Get("Aucun fichier physique ne sera supprimé.");
        }
        // Focus is set in Loaded, once the window's visual tree exists.
        Loaded += (_, _) => CancelButton.Focus();
        LocalizationService.ApplyToWindow(this);
    }

    /// <summary>
    /// Starts false and becomes true only through the confirm button, so Cancel, Enter or any other
    /// way of closing leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        // Setting DialogResult on a window shown with ShowDialog closes it.
        DialogResult = true;
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is routed to cancel, so the keyboard alone can never confirm a removal.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Cancel_OnClick(sender, e);
        }
        else if (e.Key == Key.Tab)
        {
            // Tab is consumed so keyboard focus cannot move from Cancel to the confirm button.
            e.Handled = true;
        }
    }

    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held, hence the guard.
        if (e.LeftButton != MouseButtonState.Pressed) return;
        e.Handled = true;
        DragMove();
    }
}
