using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The health center: the issues of the last analysis, most severe first, and what can be done
/// about the selected one. Repairs, associations, the duplicate assistant and the confirmations
/// that change the catalogue are the window's; the dialog runs the analyses through the service
/// and shows each new result as the service reports it. Shown modeless.
/// </summary>
internal sealed class HealthCenterDialog : Window
{
    private readonly QuabenorHealthCenterService _service;
    private readonly Func<IReadOnlyList<MediaLibraryData>> _libraries;
    private readonly Func<bool> _playlistsHidden;
    private readonly Func<QuabenorHealthIssue, Task<bool>> _repair;
    private readonly Func<QuabenorHealthIssue, Task> _associate;
    private readonly Action<string, bool> _openDuplicates;
    private readonly Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> _confirmFilesDeleted;
    private readonly Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> _confirmEntriesRemoved;
    private readonly Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> _confirmFileRelocation;
    private readonly Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> _confirmMetadataRemoved;
    private readonly ListBox _list = new() { MinHeight = 300, MaxHeight = 520 };
    private readonly TextBlock _summary = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _details = DialogLayout.Text(string.Empty, secondary: true);
    private readonly Button _action;
    private readonly Button _ignore;

    internal HealthCenterDialog(
        QuabenorHealthCenterService service,
        Func<IReadOnlyList<MediaLibraryData>> libraries,
        Func<bool> playlistsHidden,
        Func<QuabenorHealthIssue, Task<bool>> repair,
        Func<QuabenorHealthIssue, Task> associate,
        Action<string, bool> openDuplicates,
        Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> confirmFilesDeleted,
        Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> confirmEntriesRemoved,
        Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> confirmFileRelocation,
        Func<IReadOnlyList<QuabenorHealthIssue>, Task<bool>> confirmMetadataRemoved)
    {
        Width = 760;
        _service = service;
        _libraries = libraries;
        _playlistsHidden = playlistsHidden;
        _repair = repair;
        _associate = associate;
        _openDuplicates = openDuplicates;
        _confirmFilesDeleted = confirmFilesDeleted;
        _confirmEntriesRemoved = confirmEntriesRemoved;
        _confirmFileRelocation = confirmFileRelocation;
        _confirmMetadataRemoved = confirmMetadataRemoved;
        _action = DialogLayout.Button("Corriger", () => _ = ActAsync(), accent: true);
        _ignore = DialogLayout.Button("Ignorer", Ignore);
        _list.SelectionChanged += (_, _) => UpdateSelection();

        var body = new StackPanel();
        body.Children.Add(_summary);
        body.Children.Add(_list);
        body.Children.Add(_details);
        DialogLayout.Frame(this, "Centre de santé", body,
            DialogLayout.Button("Analyse rapide", () => Analyze(deep: false)),
            DialogLayout.Button("Analyse approfondie", () => Analyze(deep: true)),
            _ignore, DialogLayout.Button("Fermer", Close), _action);

        Action<QuabenorHealthScanResult> completed = result => Dispatcher.BeginInvoke(() => Show(result));
        _service.ScanCompleted += completed;
        Closed += (_, _) => _service.ScanCompleted -= completed;
        Loaded += (_, _) => Show(_service.LoadLastScan());
    }

    /// <summary>
    /// What the main button does for an issue; None leaves it disabled.
    /// </summary>
    internal enum IssueAction { None, Repair, Duplicates, Relocate, FilesDeleted, EntriesRemoved, MetadataRemoved, Associate }

    internal static IssueAction ActionFor(QuabenorHealthIssue issue)
    {
        if (!string.IsNullOrWhiteSpace(issue.RepairKind)) return IssueAction.Repair;
        if (issue.Rule is "duplicate-group" or "duplicate-media-id") return IssueAction.Duplicates;
        if (QuabenorHealthCenterService.IsRelocationIssue(issue) && !string.IsNullOrWhiteSpace(issue.ProposedPath)) return IssueAction.Relocate;
        if (QuabenorHealthCenterService.IsMissingFileIssue(issue)) return IssueAction.FilesDeleted;
        if (issue.Rule == "library-reference-orphan") return IssueAction.EntriesRemoved;
        if (issue.Category == QuabenorHealthCategory.Metadata && !string.IsNullOrWhiteSpace(issue.EntityId)) return IssueAction.MetadataRemoved;
        if (issue.Category == QuabenorHealthCategory.Associations) return IssueAction.Associate;
        return IssueAction.None;
    }

    private static string ActionLabel(IssueAction action) => action switch
    {
        IssueAction.Repair => "Réparer",
        IssueAction.Duplicates => "Ouvrir l’assistant des doublons",
        IssueAction.Relocate => "Utiliser le nouvel emplacement",
        IssueAction.FilesDeleted => "Retirer les fichiers supprimés",
        IssueAction.EntriesRemoved => "Retirer les entrées",
        IssueAction.MetadataRemoved => "Retirer les informations",
        IssueAction.Associate => "Associer",
        _ => "Corriger"
    };

    private QuabenorHealthIssue? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as QuabenorHealthIssue;

    private void Show(QuabenorHealthScanResult? result)
    {
        _list.Items.Clear();
        if (result is null)
        {
            _summary.Text = LocalizationService.Get("Aucune analyse n’a encore été faite.");
            UpdateSelection();
            return;
        }
        _summary.Text = LocalizationService.Format("Analyse du {0:g} : {1} critique(s), {2} avertissement(s), {3} information(s).",
            result.ScannedUtc.ToLocalTime(), result.CriticalCount, result.WarningCount, result.InformationCount);
        foreach (var issue in result.Issues.Where(issue => !_service.IsIgnored(issue))
                     .OrderBy(issue => issue.Severity).ThenBy(issue => issue.Category).ThenBy(issue => issue.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var severity = issue.Severity switch
            {
                QuabenorHealthSeverity.Critical => "Critique",
                QuabenorHealthSeverity.Warning => "Avertissement",
                _ => "Information"
            };
            _list.Items.Add(new ListBoxItem { Content = LocalizationService.Get(severity) + " — " + LocalizationService.Get(issue.Title), Tag = issue });
        }
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var issue = Selected;
        var action = issue is null ? IssueAction.None : ActionFor(issue);
        _details.Text = issue is null ? string.Empty : LocalizationService.Get(issue.Details) + (string.IsNullOrWhiteSpace(issue.Path) ? "" : "\n" + issue.Path);
        _action.Content = LocalizationService.Get(ActionLabel(action));
        _action.IsEnabled = action != IssueAction.None;
        _ignore.IsEnabled = issue is not null;
    }

    private void Analyze(bool deep) => _service.RequestAnalysis(_libraries(), _playlistsHidden(), deep);

    private void Ignore()
    {
        if (Selected is not { } issue) return;
        _service.SetIgnored([issue], true);
        _list.Items.Remove(_list.SelectedItem);
        UpdateSelection();
    }

    private async Task ActAsync()
    {
        if (Selected is not { } issue) return;
        IReadOnlyList<QuabenorHealthIssue> issues = [issue];
        _action.IsEnabled = false;
        try
        {
            bool changed;
            switch (ActionFor(issue))
            {
                case IssueAction.Repair: changed = await _repair(issue); break;
                case IssueAction.Duplicates: _openDuplicates(issue.EntityId, true); return;
                case IssueAction.Associate: await _associate(issue); changed = true; break;
                case IssueAction.Relocate: changed = await _confirmFileRelocation(issues); break;
                case IssueAction.FilesDeleted: changed = await _confirmFilesDeleted(issues); break;
                case IssueAction.EntriesRemoved: changed = await _confirmEntriesRemoved(issues); break;
                case IssueAction.MetadataRemoved: changed = await _confirmMetadataRemoved(issues); break;
                default: return;
            }
            // A change is checked again by a quick analysis, whose result replaces the list.
            if (changed && IsLoaded) Analyze(deep: false);
        }
        finally
        {
            if (IsLoaded) UpdateSelection();
        }
    }
}
