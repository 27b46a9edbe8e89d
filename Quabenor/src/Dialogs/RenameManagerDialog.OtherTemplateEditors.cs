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

// Another design of the rename manager's template editors: its own model guide, a family editor
// listing each family's variables, and the default custom choices. No caller uses them and what
// they call (SecondaryDialogWindow, FamiliesForCategory, DialogPanel, Bottom) stands nowhere; the
// built dialog opens OpenTemplateGuide (RenameManagerDialog.TemplateGuide.cs). Left out of the build by name
// (Quabenor.csproj).
internal sealed partial class RenameManagerDialog : Window
{
    private static MediaRenameEngine.MediaRenameCustomChoices DefaultCustomChoices(IEnumerable<MediaRenameCandidate> items)
    {
        // Only items in the Videos category decide the defaults. Other categories are ignored.
        var movies = items.Where(item => item.Category == RenameLibraryCategory.Videos).ToList();
        // With no video items, the result is movies on and TV off. With a mix of series and
        // non-series videos, both are on.
        return new() { ScanMovies = movies.Count == 0 || movies.Any(item => !IsSeriesSource(item)), ScanTv = movies.Any(IsSeriesSource) };
    }

    private void OpenModelGuide()
    {
        var guide = SecondaryDialogWindow.Create(this, "Deux éditeurs, un seul layout", "Modèle de nom");
        guide.Width = 760;
        guide.MinWidth = 580;
        guide.MinHeight = 560;

        var close = CompactButton("Fermer");
        var body = new StackPanel();
        body.Children.Add(Label("Le nom proposé est calculé dans cet ordre : motif du nom, préfixe et suffixe, puis remplacements et nettoyage. L’extension du fichier n’est jamais incluse dans le motif.", 13));
        body.Children.Add(Label("Les motifs fournis sont uniformes. Vous pouvez les adapter sans conserver leur numérotation : les aperçus montrent le résultat final.", 12, secondary: true));

        void Section(string text)
        {
            var title = Label(text, 15);
            title.FontWeight = System.Windows.FontWeights.SemiBold;
            title.Margin = new Thickness(0, 14, 0, 5);
            body.Children.Add(title);
        }
        void Pattern(string text)
        {
            // Each sample is passed through NameOnlyTemplate, so the box shows that method's
            // result rather than the literal string. A NaN height lets the box grow with the
            // wrapped text.
            var box = new TextBox { Text = MediaRenameService.NameOnlyTemplate(text), IsReadOnly = true, Height = double.NaN, MinHeight = 30, TextWrapping = TextWrapping.Wrap, FontFamily = new("Consolas"), FontSize = 12, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new(0, 3, 0, 5) };
            box.SetResourceReference(StyleProperty, "SecondaryDialogTextBox");
            body.Children.Add(box);
        }
        Section("Mécanisme");
        body.Children.Add(Label("Un motif peut mélanger texte fixe, variables et groupes optionnels. Les variables disponibles dans un éditeur dépendent de sa catégorie. Un bloc complet [ ... ] apparaît uniquement lorsque toutes ses variables requises sont présentes. La syntaxe « variable:{texte} » affiche la valeur dans le texte.", 13, true));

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

        close.Click += (_, _) => guide.DialogResult = false;
        // The scroll viewer's height is capped so the close button in the auto-sized second row
        // stays visible.
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 570 };
        guide.Content = new Grid { Margin = new(24, 24, 24, 16), RowDefinitions = { new(), new() { Height = GridLength.Auto } }, Children = { scroll, Bottom(2, close) } };
        // Focus is set on Loaded because a WPF control cannot take keyboard focus before it is in
        // the visual tree.
        close.Loaded += (_, _) => close.Focus();
        guide.ShowDialog();
        TaskbarFlash.Cancel(this);
    }
    private void OpenFormatEditor(string? syntax = null)
    {
        var family = (FormatFamily)_formatFamily.SelectedItem;
        var panel = DialogPanel(12);
        var selection = new ComboBox { ItemsSource = FamiliesForCategory(ActiveCategory), DisplayMemberPath = nameof(FormatFamily.Caption) };
        var variables = new StackPanel();
        var window = SecondaryDialogWindow.Create(this, "Modèles et variables disponibles", "Modèles de nom");
        window.Width = 710;
        var close = CompactButton("Fermer");
        close.Click += (_, _) => window.DialogResult = false;
        panel.Children.Add(Label("Choisissez l’éditeur, puis insérez ses variables valides. Un groupe [ ... ] peut être facultatif. Note : conservez vos extensions de fichier (.mp3, .mkv) ou le fichier n’ouvrira plus via inadvertance."));
        panel.Children.Add(Label("Motif de nom", 13));
        panel.Children.Add(selection);
        void Refresh()
        {
            variables.Children.Clear();
            var current = (FormatFamily)selection.SelectedItem;
            // Picking a family here also changes the main dialog's family selector, not just this
            // window's list.
            _formatFamily.SelectedItem = current;
            foreach (var variable in VariablesForFamily(current.Key))
            {
                var title = Label(variable.Syntax + " · " + L(variable.Label), 14); title.FontWeight = System.Windows.FontWeights.SemiBold;
                variables.Children.Add(title);
                Hint(variables, variable.Description);
                Hint(variables, DescribeBlock(variable.Syntax));
                var actions = Wrap();
                var insert = CompactButton("Insérer");
                // Insert buttons copy the pattern box's enabled state at the time of Refresh. They
                // are not updated if that state changes later.
                insert.IsEnabled = _text["pattern"].IsEnabled;
                insert.Click += (_, _) =>
                {
                    window.DialogResult = false;
                    // The variable syntax replaces the current selection in the pattern box (or is
                    // inserted at the caret). The caret is then moved to the end of the inserted
                    // text.
                    var box = _text["pattern"]; box.SelectedText = variable.Syntax; box.CaretIndex = box.SelectionStart + box.SelectionLength; box.Focus();
                };
                actions.Children.Add(insert);
                if (MediaRenameService.CanCustomizeTokenText(variable.Key))
                {
                    var customise = CompactButton("Personnaliser");
                    customise.Click += (_, _) => { window.DialogResult = false; EditFormatVariable(variable.Syntax); };
                    actions.Children.Add(customise);
                }
                variables.Children.Add(actions);
            }
            if (current.Key == "music") Hint(variables, "Le moteur actuel ne fournit pas de variables Artiste, Album ou Piste. Elles ne sont pas inventées : utilisez du texte libre ou le nom actuel.");
            if (current.Key == "photo") Hint(variables, "Aucune date EXIF ni donnée de prise de vue n’est ajoutée par cet éditeur. Année fonctionne seulement si cette information est déjà disponible.");
        }
        selection.SelectionChanged += (_, _) => { Refresh(); };
        panel.Children.Add(variables);
        panel.Children.Add(close);
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520 };
        // This assignment comes after the SelectionChanged handler is attached, so it triggers the
        // first Refresh. If it were set earlier, the variable list would open empty.
        selection.SelectedItem = family;
        window.ShowDialog();
        TaskbarFlash.Cancel(this);
    }
}
