/*
 * Moves keyboard focus through the items of a ListBox inside a Popup, so arrow keys and hover
 * shift focus and Enter turns the focused item into the selection. When the popup opens, the
 * ListBox lookup and handler setup are posted to the UI dispatcher at Render priority; when it
 * closes, the handlers are removed. _focusedIndex tracks the focused item apart from the ListBox
 * selection, which changes only on Enter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System;
using System.Linq;

namespace UI.Behaviors;

public class PopupFocusBehavior : Behavior<Popup>
{
    private ListBox? _listBox;
    /// <summary>
    /// Index of the item given keyboard focus, kept within 0 to ItemCount - 1 by the key and
    /// pointer handlers.
    /// </summary>
    private int _focusedIndex;

    protected override void OnAttached()
    {
        base.OnAttached();
        
        if (AssociatedObject != null)
        {
            AssociatedObject.Opened += OnPopupOpened;
            AssociatedObject.Closed += OnPopupClosed;
        }
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        if (AssociatedObject != null)
        {
            AssociatedObject.Opened -= OnPopupOpened;
            AssociatedObject.Closed -= OnPopupClosed;
        }

        UnsubscribeFromListBox();
    }

    private void OnPopupOpened(object? sender, EventArgs e)
    {
        if (AssociatedObject?.Child == null) return;
        
        _focusedIndex = 0;
        
        // Wait for ListBox to be fully rendered
        Dispatcher.UIThread.Post(() =>
        {
            _listBox = AssociatedObject.Child.FindDescendantOfType<ListBox>();
            if (_listBox == null) return;

            // Subscribe to events
            _listBox.AddHandler(InputElement.KeyDownEvent, OnListBoxKeyDown, RoutingStrategies.Tunnel);
            // Tunnel routing runs these handlers before the ListBox and its items handle the same
            // events.
            _listBox.AddHandler(InputElement.PointerMovedEvent, OnListBoxPointerMoved, RoutingStrategies.Tunnel);
            
            // Starts from the current selection, or from the first item when nothing is selected
            // (-1).
            _focusedIndex = Math.Max(_listBox.SelectedIndex, 0);
            FocusItemAtIndex(_focusedIndex);

        }, DispatcherPriority.Render);
    }

    private void OnListBoxPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_listBox == null) return;

        var item = (e.Source as Visual);

        while (item != null && item is not ListBoxItem)
        {
            item = item.GetVisualParent();
        }

        if (item is ListBoxItem listBoxItem)
        {
            var newIndex = _listBox.IndexFromContainer(listBoxItem);

            // Skips refocusing while the pointer stays over the item that already has focus.
            if (newIndex >= 0 && newIndex != _focusedIndex)
            {
                _focusedIndex = newIndex;
                FocusItemAtIndex(_focusedIndex);
            }
        }
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        UnsubscribeFromListBox();
    }

    private void UnsubscribeFromListBox()
    {
        if (_listBox != null)
        {
            _listBox.RemoveHandler(InputElement.KeyDownEvent, OnListBoxKeyDown);
            _listBox.RemoveHandler(InputElement.PointerMovedEvent, OnListBoxPointerMoved);
            _listBox = null;
        }
    }

    private void OnListBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (_listBox == null || _listBox.ItemCount == 0) return;

        switch (e.Key)
        {
            case Key.Down:
                // With 4 items, index 3 wraps to 0.
                _focusedIndex = (_focusedIndex + 1) % _listBox.ItemCount;
                FocusItemAtIndex(_focusedIndex);
                e.Handled = true;
                break;

            case Key.Up:
                _focusedIndex--;
                // From index 0, Up wraps to the last item.
                if (_focusedIndex < 0) _focusedIndex = _listBox.ItemCount - 1;
                FocusItemAtIndex(_focusedIndex);
                e.Handled = true;
                break;

            case Key.Enter:
                if (_focusedIndex >= 0 && _focusedIndex < _listBox.ItemCount)
                {
                    var item = _listBox.Items[_focusedIndex];
                    // Only Enter changes the ListBox selection; arrows and hover move focus alone.
                    if (item != null) _listBox.SelectedItem = item;
                }
                e.Handled = true;
                break;

            case Key.Escape:
                // Closing raises Closed, which removes the ListBox handlers.
                if (AssociatedObject != null) AssociatedObject.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void FocusItemAtIndex(int index)
    {
        if (_listBox == null || index < 0 || index >= _listBox.ItemCount) return;
        
        // Returns without focusing when no ListBoxItem container exists for the index, even though
        // the caller has already updated _focusedIndex.
        if (_listBox.ContainerFromIndex(index) is ListBoxItem item)
        {
            item.Focus(NavigationMethod.Directional);
        }
    }
}
