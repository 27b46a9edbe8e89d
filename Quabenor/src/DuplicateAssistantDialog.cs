using System.IO;
using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// The duplicate assistant: the groups found by a quick analysis of the libraries, the evidence
/// and the members of the chosen one, and the decisions the service accepts (group as versions of
/// one work, keep as distinct editions, reconsider an edition decision). Files are never deleted
/// or moved here.
/// </summary>
internal sealed class DuplicateAssistantDialog : Window
{
    private readonly DuplicateAssistantService _service;
    private readonly IReadOnlyList<MediaLibraryData> _libraries;
    private readonly string? _focusGroupId;
    private readonly ListBox _groups = new() { MinHeight = 220, MaxHeight = 360, DisplayMemberPath = nameof(DuplicateGroup.ListTitle) };
    private readonly TextBlock _summary = DialogLayout.Text(string.Empty, secondary: true);
    private readonly TextBlock _details = DialogLayout.Text(string.Empty);
    private readonly Button _versions;
    private readonly Button _editions;
    private readonly Button _reconsider;
    private readonly CancellationTokenSource _cancellation = new();

    internal DuplicateAssistantDialog(DuplicateAssistantService service, IReadOnlyList<MediaLibraryData> libraries, string? focusGroupId)
    {
        Width = 720;
        _service = service;
        _libraries = libraries;
        _focusGroupId = focusGroupId;
        var body = new StackPanel();
        body.Children.Add(_summary);
        body.Children.Add(_groups);
        body.Children.Add(new ScrollViewer { Content = _details, MaxHeight = 260, Margin = new Thickness(0, 8, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _versions = DialogLayout.Button("Regrouper comme versions", () => _ = DecideAsync("version"), accent: true);
        _editions = DialogLayout.Button("Garder comme éditions", () => _ = DecideAsync("edition"));
        _reconsider = DialogLayout.Button("Reconsidérer", Reconsider);
        var close = DialogLayout.Button("Fermer", Close);
        close.IsCancel = true;
        DialogLayout.Frame(this, "Assistant des doublons", body, _reconsider, _editions, _versions, close);
        _groups.SelectionChanged += (_, _) => UpdateSelection();
        Loaded += (_, _) => _ = ScanAsync();
        Closed += (_, _) => _cancellation.Cancel();
        UpdateSelection();
    }

    private async Task ScanAsync()
    {
        _summary.Text = LocalizationService.Get("Analyse des doublons…");
        try
        {
            var groups = await _service.ScanAsync(_libraries, false, _cancellation.Token);
            var selectedId = (_groups.SelectedItem as DuplicateGroup)?.Id ?? _focusGroupId;
            _groups.ItemsSource = groups;
            _groups.SelectedItem = groups.FirstOrDefault(group => group.Id == selectedId) ?? groups.FirstOrDefault();
            _groups.ScrollIntoView(_groups.SelectedItem);
            _summary.Text = groups.Count == 0
                ? LocalizationService.Get("Aucun doublon trouvé.")
                : LocalizationService.Format("{0} groupe(s) à examiner.", groups.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            _summary.Text = LocalizationService.Format("L’analyse a échoué : {0}", ex.Message);
        }
    }

    private void UpdateSelection()
    {
        var group = _groups.SelectedItem as DuplicateGroup;
        _details.Text = group is null
            ? string.Empty
            : string.Join(Environment.NewLine + Environment.NewLine,
                new[] { group.Evidence, group.Recommendation }.Where(text => !string.IsNullOrWhiteSpace(text))
                    .Concat(group.Items.Select(item => item.Summary)));
        var decidable = group is { Kind: DuplicateKind.SameWork or DuplicateKind.Probable };
        _versions.IsEnabled = decidable;
        _editions.IsEnabled = decidable && group!.Decision != "edition";
        _reconsider.IsEnabled = group?.Decision == "edition";
    }

    private async Task DecideAsync(string decision)
    {
        if (_groups.SelectedItem is not DuplicateGroup group) return;
        _versions.IsEnabled = _editions.IsEnabled = _reconsider.IsEnabled = false;
        try
        {
            if (!await _service.MarkAsync(group, decision))
                _summary.Text = LocalizationService.Get("La décision n’a pas pu être enregistrée.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            _summary.Text = ex.Message;
        }
        await ScanAsync();
    }

    private void Reconsider()
    {
        if (_groups.SelectedItem is not DuplicateGroup group) return;
        if (!_service.Reconsider(group))
            _summary.Text = LocalizationService.Get("La décision n’a pas pu être reconsidérée.");
        _ = ScanAsync();
    }
}
