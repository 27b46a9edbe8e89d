using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

/// <summary>
/// Lets the user set, for each local folder of a series, the season it stands for and its name,
/// and whether the local episode numbers are kept. Options is the user's choice once the dialog
/// returns true; the caller rebuilds the plan from it, which checks the values again.
/// </summary>
internal sealed class SeriesOrganizationDialog : Window
{
    private readonly SeriesOrganizationPlan _plan;
    private readonly List<(SeriesOrganizationFolder Folder, TextBox Season, TextBox Name)> _rows = [];
    private readonly CheckBox _preserve;
    private readonly TextBlock _error = DialogLayout.Text(string.Empty, secondary: true);

    internal SeriesOrganizationDialog(SeriesOrganizationPlan plan)
    {
        Width = 640;
        _plan = plan;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        foreach (var folder in plan.Folders)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int row = grid.RowDefinitions.Count - 1;
            var label = DialogLayout.Text(LocalizationService.Format("{0} ({1} fichiers)", Path.GetFileName(folder.Path.TrimEnd('\\', '/')), folder.Count));
            label.ToolTip = folder.Path;
            var season = DialogLayout.TextBox(folder.Season.ToString(CultureInfo.InvariantCulture));
            var name = DialogLayout.TextBox(folder.Name);
            season.Margin = name.Margin = new Thickness(8, 0, 0, 6);
            Place(grid, label, row, 0);
            Place(grid, season, row, 1);
            Place(grid, name, row, 2);
            _rows.Add((folder, season, name));
        }
        _preserve = DialogLayout.CheckBox("Conserver les numéros d’épisode locaux", plan.Options.PreserveEpisodeNumbers);

        var body = new StackPanel();
        body.Children.Add(DialogLayout.Text(LocalizationService.Get("Choisissez la saison et le nom de chaque dossier."), secondary: true));
        body.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(_preserve);
        body.Children.Add(_error);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Organisation de la série", body, cancel, DialogLayout.Button("Continuer", Confirm, accent: true));
    }

    public SeriesOrganizationOptions? Options { get; private set; }

    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private void Confirm()
    {
        Options = SeriesOrganizationChoices.BuildOptions(_plan, _preserve.IsChecked == true,
            _rows.Select(row => (row.Folder.Key, row.Season.Text, row.Name.Text)));
        if (Options is null)
        {
            _error.Text = LocalizationService.Get("Numéro ou nom de saison invalide.");
            return;
        }
        DialogResult = true;
    }
}

/// <summary>
/// The organization options made of the choices of the dialog.
/// </summary>
internal static class SeriesOrganizationChoices
{
    /// <summary>
    /// The options for the folders as edited, keeping the plan's reference and tracking; null when a
    /// season is not a whole number.
    /// </summary>
    internal static SeriesOrganizationOptions? BuildOptions(SeriesOrganizationPlan plan, bool preserveEpisodeNumbers,
        IEnumerable<(string Key, string Season, string Name)> folders)
    {
        var rules = new Dictionary<string, SeriesOrganizationRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, seasonText, name) in folders)
        {
            if (!int.TryParse(seasonText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var season)) return null;
            rules[key] = new SeriesOrganizationRule(season, name.Trim());
        }
        return plan.Options with { PreserveEpisodeNumbers = preserveEpisodeNumbers, Folders = rules };
    }
}
