using System.Windows;
using System.Windows.Controls;
using FusePlayer.Models;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Puts the libraries in the order the user wants, with their element counts beside the names.
/// OrderedLibraries is the new order once the dialog returns true.
/// </summary>
internal sealed class MediaLibraryReorderDialog : Window
{
    private readonly List<MediaLibraryData> _order;
    private readonly IReadOnlyDictionary<MediaLibraryData, int> _counts;
    private readonly ListBox _list = new() { MinHeight = 200, MaxHeight = 420 };

    internal MediaLibraryReorderDialog(List<MediaLibraryData> libraries, Dictionary<MediaLibraryData, int> elementCounts)
    {
        Width = 440;
        _order = libraries.ToList();
        _counts = elementCounts;
        var moves = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        moves.Children.Add(DialogLayout.Button("Monter", () => Move(-1)));
        var down = DialogLayout.Button("Descendre", () => Move(1));
        down.Margin = new Thickness(8, 0, 0, 0);
        moves.Children.Add(down);
        var body = new StackPanel();
        body.Children.Add(_list);
        body.Children.Add(moves);
        var cancel = DialogLayout.Button("Annuler", () => DialogResult = false);
        cancel.IsCancel = true;
        DialogLayout.Frame(this, "Réorganiser les médiathèques", body, cancel,
            DialogLayout.Button("Enregistrer", () => DialogResult = true, accent: true));
        Fill(0);
    }

    public IEnumerable<MediaLibraryData> OrderedLibraries => _order;

    /// <summary>
    /// Moves the item at index by offset places, staying inside the list; returns its new index.
    /// </summary>
    internal static int Move<T>(List<T> items, int index, int offset)
    {
        var target = Math.Clamp(index + offset, 0, items.Count - 1);
        if (index < 0 || index >= items.Count || target == index) return index;
        var item = items[index];
        items.RemoveAt(index);
        items.Insert(target, item);
        return target;
    }

    private void Move(int offset)
    {
        if (_list.SelectedIndex < 0) return;
        Fill(Move(_order, _list.SelectedIndex, offset));
    }

    private void Fill(int selected)
    {
        _list.Items.Clear();
        foreach (var library in _order)
        {
            var count = _counts.TryGetValue(library, out var value) ? value : 0;
            _list.Items.Add(LocalizationService.Format("{0} ({1} éléments)", library.Name, count));
        }
        if (_order.Count > 0) _list.SelectedIndex = Math.Clamp(selected, 0, _order.Count - 1);
    }
}
