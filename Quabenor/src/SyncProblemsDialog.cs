using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The list of TMDB synchronization problems, kept open beside the window and refreshed by it. A
/// double click opens the problem's media; the buttons synchronize again or ignore the selected
/// problems (all of them when none is selected).
/// </summary>
internal sealed class SyncProblemsDialog : Window
{
    private readonly Action<TmdbSynchronizationProblem> _navigate;
    private readonly Action<IReadOnlyCollection<TmdbSynchronizationProblem>> _ignore;
    private readonly ListBox _list = new() { MinHeight = 240, MaxHeight = 480, SelectionMode = SelectionMode.Extended };
    private readonly TextBlock _summary = DialogLayout.Text(string.Empty, secondary: true);
    private readonly Button _synchronize;
    private readonly Button _ignoreButton;

    internal SyncProblemsDialog(Window owner, Action<TmdbSynchronizationProblem> navigate, Action synchronize,
        Action<IReadOnlyCollection<TmdbSynchronizationProblem>> ignore)
    {
        Owner = owner;
        Width = 640;
        _navigate = navigate;
        _ignore = ignore;
        _list.MouseDoubleClick += (_, _) =>
        {
            if (_list.SelectedItem is ListBoxItem { Tag: TmdbSynchronizationProblem problem }) _navigate(problem);
        };
        _synchronize = DialogLayout.Button("Synchroniser à nouveau", synchronize, accent: true);
        _ignoreButton = DialogLayout.Button("Ignorer", Ignore);
        var body = new StackPanel();
        body.Children.Add(_summary);
        body.Children.Add(_list);
        DialogLayout.Frame(this, "Problèmes de synchronisation", body,
            _ignoreButton, DialogLayout.Button("Fermer", Close), _synchronize);
    }

    internal void Refresh(IReadOnlyList<TmdbSynchronizationProblem> problems)
    {
        _list.Items.Clear();
        foreach (var problem in problems.OrderBy(problem => problem.LibraryName, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(problem => problem.MediaTitle, StringComparer.CurrentCultureIgnoreCase))
        {
            _list.Items.Add(new ListBoxItem { Content = Describe(problem), Tag = problem, ToolTip = problem.FilePath });
        }
        _summary.Text = problems.Count == 0
            ? LocalizationService.Get("Aucun problème de synchronisation.")
            : LocalizationService.Format("{0} problème(s) de synchronisation.", problems.Count);
        _synchronize.IsEnabled = _ignoreButton.IsEnabled = problems.Count > 0;
    }

    /// <summary>
    /// "Title S01E02 — library : details", leaving out what the problem does not have.
    /// </summary>
    internal static string Describe(TmdbSynchronizationProblem problem)
    {
        var title = string.IsNullOrWhiteSpace(problem.MediaTitle) ? Path.GetFileName(problem.FilePath) : problem.MediaTitle;
        if (problem.SeasonNumber is { } season && problem.EpisodeNumber is { } episode) title += $" S{season:00}E{episode:00}";
        var place = string.IsNullOrWhiteSpace(problem.LibraryName) ? title : title + " — " + problem.LibraryName;
        var details = string.IsNullOrWhiteSpace(problem.Details) ? problem.ProblemType : problem.Details;
        return string.IsNullOrWhiteSpace(details) ? place : place + " : " + LocalizationService.Get(details);
    }

    private void Ignore()
    {
        var selected = _list.SelectedItems.Cast<ListBoxItem>().Select(item => item.Tag).OfType<TmdbSynchronizationProblem>().ToArray();
        var problems = selected.Length > 0
            ? selected
            : _list.Items.Cast<ListBoxItem>().Select(item => item.Tag).OfType<TmdbSynchronizationProblem>().ToArray();
        if (problems.Length > 0) _ignore(problems);
    }
}
