/*
 * Builds and shows a modal help window that explains the naming-template syntax and lists sample
 * templates. The local helpers Section and Pattern both append to the shared body panel, so the
 * order of their calls is the display order. Each sample is shown in a read-only monospace box
 * after passing through MediaRenameService.NameOnlyTemplate. The body scrolls in the top row of a
 * two-row grid, and a close button sits in the auto-height bottom row.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

internal sealed partial class RenameManagerDialog : Window
{
    /// <summary>
    /// Groups a tab's button with its label, an optional dot element and its caption. Dot is
    /// nullable, so a tab may have no dot.
    /// </summary>
    private sealed record OptionTab(
        Button Button,
        TextBlock Label,
        TextBlock? Dot,
        string Caption);

    /// <summary>
    /// Builds a new window on every call, then shows it modally owned by this dialog.
    /// </summary>
    private void OpenTemplateGuide()
    {
        var guide = new Window { Title = L("Modèle de nom"), Width = 760, Height = 680, MinWidth = 580, MinHeight = 560 };
        SecondaryWindowService.SetAdaptiveContent(guide, true);

        var close = CompactButton("Fermer");
        var body = new StackPanel();
        var heading = Label("Deux éditeurs, un seul layout", 16);
        heading.FontWeight = System.Windows.FontWeights.SemiBold;
        body.Children.Add(heading);
        body.Children.Add(Label("Le nom proposé est calculé dans cet ordre : motif du nom, préfixe et suffixe, puis remplacements et nettoyage. L’extension du fichier n’est jamais incluse dans le motif.", 13));
        body.Children.Add(Label("Les motifs fournis sont uniformes. Vous pouvez les adapter sans conserver leur numérotation : les aperçus montrent le résultat final.", 12));

        // The top margin of 14 separates each heading from the entries of the previous group.
        void Section(string text)
        {
            var title = Label(text, 15);
            title.FontWeight = System.Windows.FontWeights.SemiBold;
            title.Margin = new Thickness(0, 14, 0, 5);
            body.Children.Add(title);
        }
        // Height NaN with wrapping lets the box grow to fit long templates. Its own scrollbars are
        // disabled, so only the outer ScrollViewer scrolls.
        void Pattern(string text)
        {
            // The box shows what NameOnlyTemplate returns, not the raw argument, so a sample
            // containing {extension} appears in that processed form.
            var box = new TextBox { Text = MediaRenameService.NameOnlyTemplate(text), IsReadOnly = true, Height = double.NaN, MinHeight = 30, TextWrapping = TextWrapping.Wrap, FontFamily = new("Consolas"), FontSize = 12, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new(0, 3, 0, 5) };
            // A resource reference is resolved dynamically, so the box follows later changes to
            // the SecondaryDialogTextBox style.
            box.SetResourceReference(StyleProperty, "SecondaryDialogTextBox");
            body.Children.Add(box);
        }
        Section("Mécanisme");
        body.Children.Add(Label("Un motif peut mélanger texte fixe, variables et groupes optionnels. Les variables disponibles dans un éditeur dépendent de sa catégorie. Un bloc complet [ ... ] apparaît uniquement lorsque toutes ses variables requises sont présentes. La syntaxe « variable:{texte} » affiche la valeur dans le texte.", 13));

        Section("Exemples uniformes — Films");
        Pattern("{title} ({year}) {quality}");
        Pattern("{index:00} - {title} ({year})");

        Section("Exemples uniformes — Séries");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} {quality}");
        Pattern("{title} - Saison {season:00} Épisode {episode:00} - {episodeTitle}");

        Section("Modèles préconfigurés non instanciés");
        Pattern("[{title}] ");
        Pattern("[{title} ({year})] ");
        Pattern("[{title} - S{season:00}E{episode:00}] ");
        Pattern("{title} - {episodeTitle}");
        Pattern("[{title}] [{quality}] [x264] [AAC] (JPopsuki) ");
        Section("Préinstallés non instanciés");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - [JPopsuki TV]");
        Pattern("[Fansub] {title} - S{season:00}E{episode:00} - {episodeTitle} [{quality}][VOSTFR]{extension}");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - {quality} VF");
        Pattern("[{title}] [{quality}] [x264] [AAC] (JPopsuki) - [{episodeTitle}]");
        body.Children.Add(Label("« Código Geass Lelouch of the Re;surrection » devient « Code Geass Lelouch of the Resurrection » dans M3U Burst.", 13));
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - {quality} VF");
        Pattern("{title} - S{season:00}E{episode:00} [{quality}][VF] [P2P][ARR][TV5MONDE]");
        Pattern("{title} - S{season:00}E{episode:00} [{quality}]{extension}");
        Pattern("[{title}] {episodeTitle}");
        Pattern("[{title}] [{quality}]{extension}");
        Pattern("[{title}] [{quality}] - [ADN] [J-DRAMA FR] - [{episodeTitle}]");
        Pattern("[{title}] [{quality}] - [Cdrip OD-240801][J-drama FR] - [{episodeTitle}]");
        Pattern("[{title}] [{quality}] - [Multi-subs] - [{episodeTitle}]");
        Pattern("[{title}] [{quality}] - [{episodeTitle}]");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - [DUSA TV]");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - [Parosizzz TV] - [720p]");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - [TVWebrip 720p by J-Zone Scans]");
        Pattern("{title} - S{season:00}E{episode:00} - {episodeTitle} - x264 [1280x720] [VSTFR][TV5MONDE]/[DOCU]");
        Pattern("{episodeTitle}");

        // Setting DialogResult closes a window shown with ShowDialog. False is used because the
        // guide has nothing to accept.
        close.Click += (_, _) => guide.DialogResult = false;
        // Capping the scroll area at 570 keeps the close row visible inside the 680-high window.
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 570 };
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(close, 1);
        // Row 0 is star-sized and takes the remaining space. The scroll viewer stays in row 0 by
        // default, and the Auto row is sized to the close button.
        var root = new Grid { Margin = new(24, 24, 24, 16), RowDefinitions = { new(), new() { Height = GridLength.Auto } }, Children = { scroll, close } };
        SecondaryWindowFrame.Attach(guide, root);
        // Focus is deferred to Loaded because an element can only take focus once it is in the
        // visual tree. Enter or Space then closes the guide.
        close.Loaded += (_, _) => close.Focus();
        SecondaryWindowService.ShowDialog(guide, this);
    }
}
