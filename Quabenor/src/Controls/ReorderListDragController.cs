using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FusePlayer.Controls;

/// <summary>
/// Drag-to-reorder for a list bound to an ObservableCollection: pressing on a row (on its drag
/// handle when it has one, never on a button or text box) and moving past the system drag
/// distance moves that row under the pointer as it goes. On release, reordered runs once if the
/// order changed. Escape, losing the mouse or the window going inactive ends the drag where it
/// stands.
/// </summary>
internal sealed class ReorderListDragController<T> : IDisposable
{
    private readonly Window _owner;
    private readonly ListBox _list;
    private readonly ObservableCollection<T> _items;
    private readonly Action _reordered;
    private readonly Action? _dragStarted;
    private int _pressedIndex = -1;
    private Point _pressedAt;
    private bool _dragging, _moved;

    public ReorderListDragController(Window owner, ListBox list, ObservableCollection<T> items, Action reordered, Action? dragStarted = null)
    {
        _owner = owner;
        _list = list;
        _items = items;
        _reordered = reordered;
        _dragStarted = dragStarted;
        _list.PreviewMouseLeftButtonDown += List_OnPreviewMouseLeftButtonDown;
        _list.PreviewMouseMove += List_OnPreviewMouseMove;
        _list.PreviewMouseLeftButtonUp += List_OnPreviewMouseLeftButtonUp;
        _list.LostMouseCapture += List_OnLostMouseCapture;
        _list.PreviewKeyDown += List_OnPreviewKeyDown;
        _owner.Deactivated += Owner_OnDeactivated;
    }

    public void Dispose()
    {
        End();
        _list.PreviewMouseLeftButtonDown -= List_OnPreviewMouseLeftButtonDown;
        _list.PreviewMouseMove -= List_OnPreviewMouseMove;
        _list.PreviewMouseLeftButtonUp -= List_OnPreviewMouseLeftButtonUp;
        _list.LostMouseCapture -= List_OnLostMouseCapture;
        _list.PreviewKeyDown -= List_OnPreviewKeyDown;
        _owner.Deactivated -= Owner_OnDeactivated;
    }

    private void List_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pressedIndex = -1;
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(_list, source) is not ListBoxItem container)
            return;
        // A row with a handle is dragged only by it; elsewhere, controls keep their own clicks.
        var hasHandle = HasHandle(container);
        if (hasHandle ? !FuseReorderList.IsHandleSource(source) : IsInsideControl(source, container))
            return;
        _pressedIndex = _list.ItemContainerGenerator.IndexFromContainer(container);
        _pressedAt = e.GetPosition(_list);
    }

    private void List_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressedIndex < 0 || e.LeftButton != MouseButtonState.Pressed)
            return;
        var position = e.GetPosition(_list);
        if (!_dragging)
        {
            if (Math.Abs(position.X - _pressedAt.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _pressedAt.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _dragging = true;
            _moved = false;
            _list.CaptureMouse();
            _dragStarted?.Invoke();
        }
        var target = IndexAt(position.Y);
        if (target >= 0 && target != _pressedIndex)
        {
            _items.Move(_pressedIndex, target);
            _pressedIndex = target;
            _moved = true;
        }
        e.Handled = true;
    }

    private void List_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging)
            e.Handled = true;
        End();
    }

    private void List_OnLostMouseCapture(object sender, MouseEventArgs e) => End();

    private void List_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !_dragging)
            return;
        e.Handled = true;
        End();
    }

    private void Owner_OnDeactivated(object? sender, EventArgs e) => End();

    private void End()
    {
        var moved = _dragging && _moved;
        _pressedIndex = -1;
        if (_dragging)
        {
            _dragging = false;
            _moved = false;
            if (_list.IsMouseCaptured)
                _list.ReleaseMouseCapture();
        }
        if (moved)
            _reordered();
    }

    /// <summary>
    /// The row whose vertical span holds y; above the first row gives 0 and below the last the
    /// last index.
    /// </summary>
    private int IndexAt(double y)
    {
        var last = -1;
        for (var index = 0; index < _items.Count; index++)
        {
            if (_list.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement row || !row.IsVisible)
                continue;
            var top = row.TranslatePoint(new Point(0, 0), _list).Y;
            if (y < top)
                return last < 0 ? index : last;
            if (y < top + row.ActualHeight)
                return index;
            last = index;
        }
        return last;
    }

    private static bool HasHandle(DependencyObject root)
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (FuseReorderList.GetIsDragHandle(child) || HasHandle(child))
                return true;
        }
        return false;
    }

    private static bool IsInsideControl(DependencyObject source, DependencyObject container)
    {
        for (var current = source; current is not null && current != container;
             current = current is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is ButtonBase or TextBoxBase or Selector or Thumb)
                return true;
        }
        return false;
    }
}
