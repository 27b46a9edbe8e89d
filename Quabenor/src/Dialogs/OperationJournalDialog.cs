using System.Windows;
using System.Windows.Controls;
using FusePlayer.Services;

namespace FusePlayer.Dialogs;

/// <summary>
/// The recent operations of the journal, newest first, with their state. An operation whose undo is
/// available can be undone; the undo itself is the window's, and the list is read again after it.
/// </summary>
internal sealed class OperationJournalDialog : Window
{
    private readonly QuabenorOperationJournal _journal;
    private readonly Func<string, Task<bool>> _undo;
    private readonly ListBox _list = new() { MinHeight = 260, MaxHeight = 480 };
    private readonly TextBlock _status = DialogLayout.Text(string.Empty, secondary: true);
    private readonly Button _undoButton;

    internal OperationJournalDialog(QuabenorOperationJournal journal, Func<string, Task<bool>> undo)
    {
        Width = 680;
        _journal = journal;
        _undo = undo;
        _undoButton = DialogLayout.Button("Annuler l’opération", () => _ = UndoSelectedAsync(), accent: true);
        _list.SelectionChanged += (_, _) => UpdateUndo();
        var body = new StackPanel();
        body.Children.Add(_list);
        body.Children.Add(_status);
        DialogLayout.Frame(this, "Journal des opérations", body, DialogLayout.Button("Fermer", Close), _undoButton);
        Loaded += (_, _) => Fill();
    }

    internal static string StateLabel(QuabenorOperationState state) => state switch
    {
        QuabenorOperationState.Pending => "En attente",
        QuabenorOperationState.InProgress => "En cours",
        QuabenorOperationState.Completed => "Terminée",
        QuabenorOperationState.UndoAvailable => "Annulable",
        QuabenorOperationState.UndoInProgress => "Annulation en cours",
        QuabenorOperationState.Undone => "Annulée",
        QuabenorOperationState.Failed => "Échec",
        _ => "Récupération nécessaire"
    };

    private void Fill()
    {
        _list.Items.Clear();
        foreach (var entry in _journal.Recent())
        {
            var text = $"{entry.CreatedUtc.ToLocalTime():g} — {LocalizationService.Get(entry.Description)} — {LocalizationService.Get(StateLabel(entry.State))}";
            if (!string.IsNullOrWhiteSpace(entry.Error)) text += " : " + entry.Error;
            _list.Items.Add(new ListBoxItem { Content = text, Tag = entry });
        }
        _status.Text = _list.Items.Count == 0 ? LocalizationService.Get("Aucune opération enregistrée.") : string.Empty;
        UpdateUndo();
    }

    private void UpdateUndo()
        => _undoButton.IsEnabled = _list.SelectedItem is ListBoxItem { Tag: QuabenorJournalEntry { Undoable: true, State: QuabenorOperationState.UndoAvailable } };

    private async Task UndoSelectedAsync()
    {
        if (_list.SelectedItem is not ListBoxItem { Tag: QuabenorJournalEntry entry }) return;
        _undoButton.IsEnabled = false;
        bool undone = await _undo(entry.Id);
        if (!IsLoaded) return;
        Fill();
        _status.Text = LocalizationService.Get(undone ? "Opération annulée." : "L’opération n’a pas pu être annulée.");
    }
}
