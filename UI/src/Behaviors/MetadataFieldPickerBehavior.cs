/*
 * Adds keyboard and pointer picking to a TextBox whose suggestions sit in a ListBox inside a
 * separate Popup, so the caret stays in the text while the user picks an entry. Key presses are
 * caught on the TextBox. Pointer moves and presses are caught on the popup's child, hooked each
 * time the popup opens and unhooked when it closes. Hovering or arrow keys move the ListBox
 * selection, and Enter or a click hands the chosen item to SelectCommand. The ListBox is looked up
 * lazily and cached until the popup closes or reopens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System;
using System.Windows.Input;

namespace UI.Behaviors
{
    public class MetadataFieldPickerBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Changing this moves the Opened and Closed subscriptions from the old popup to the new
        /// one in OnPropertyChanged.
        /// </summary>
        public static readonly StyledProperty<Popup?> PickerPopupProperty =
            AvaloniaProperty.Register<MetadataFieldPickerBehavior, Popup?>(nameof(PickerPopup));

        /// <summary>
        /// Receives the picked item as its parameter and is only run when CanExecute returns true
        /// for that item.
        /// </summary>
        public static readonly StyledProperty<ICommand?> SelectCommandProperty =
            AvaloniaProperty.Register<MetadataFieldPickerBehavior, ICommand?>(nameof(SelectCommand));

        public Popup? PickerPopup
        {
            get => GetValue(PickerPopupProperty);
            set => SetValue(PickerPopupProperty, value);
        }

        public ICommand? SelectCommand
        {
            get => GetValue(SelectCommandProperty);
            set => SetValue(SelectCommandProperty, value);
        }

        /// <summary>
        /// Cached result of GetListBox, cleared by UnsubscribeFromListBox so a reopened popup is
        /// searched again.
        /// </summary>
        private ListBox? _listBox;
        /// <summary>
        /// The exact element the pointer handlers were added to, kept so they can be removed from
        /// it even if the popup's child is replaced later.
        /// </summary>
        private Control? _pointerInputRoot;

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject is not null)
            {
                // Tunnel routing lets the behavior see Up, Down, Enter and Escape before the
                // TextBox acts on them.
                AssociatedObject.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject is not null)
            {
                AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            }

            UnsubscribeFromPopup();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == PickerPopupProperty)
            {
                if (change.OldValue is Popup oldPopup)
                {
                    oldPopup.Opened -= OnPopupOpened;
                    oldPopup.Closed -= OnPopupClosed;
                }

                if (change.NewValue is Popup newPopup)
                {
                    newPopup.Opened += OnPopupOpened;
                    newPopup.Closed += OnPopupClosed;
                }
            }
        }

        private void OnPopupOpened(object? sender, EventArgs e)
        {
            // Clears handlers and the cache left from an earlier open, so handlers are never added
            // twice and a replaced child is found.
            UnsubscribeFromListBox();
            _pointerInputRoot = PickerPopup?.Child;

            if (_pointerInputRoot is not null)
            {
                // Tunnel handlers on the popup child see pointer events raised inside the
                // ListBoxItems before the items or the ListBox handle them.
                _pointerInputRoot.AddHandler(InputElement.PointerMovedEvent, OnListBoxPointerMoved, RoutingStrategies.Tunnel);
                _pointerInputRoot.AddHandler(InputElement.PointerPressedEvent, OnListBoxPointerPressed, RoutingStrategies.Tunnel);
            }

            var listBox = GetListBox();
            // Nothing is selected on open, so the first Down selects index 0 and Enter runs
            // nothing until an item is highlighted or hovered.
            if (listBox != null)
                listBox.SelectedIndex = -1;
        }

        private void OnPopupClosed(object? sender, EventArgs e) => UnsubscribeFromListBox();

        private void UnsubscribeFromPopup()
        {
            if (PickerPopup is not null)
            {
                PickerPopup.Opened -= OnPopupOpened;
                PickerPopup.Closed -= OnPopupClosed;
            }
            UnsubscribeFromListBox();
        }

        private void UnsubscribeFromListBox()
        {
            if (_pointerInputRoot is not null)
            {
                _pointerInputRoot.RemoveHandler(InputElement.PointerMovedEvent, OnListBoxPointerMoved);
                _pointerInputRoot.RemoveHandler(InputElement.PointerPressedEvent, OnListBoxPointerPressed);
                _pointerInputRoot = null;
            }
            _listBox = null;
        }

        private ListBox? GetListBox()
        {
            // Uses the popup child when it is itself a ListBox, otherwise the first ListBox below
            // it; a null result is not cached, so later calls search again.
            return _listBox ??= PickerPopup?.Child as ListBox ??
                                PickerPopup?.Child?.FindDescendantOfType<ListBox>();
        }

        private void OnListBoxPointerMoved(object? sender, PointerEventArgs e)
        {
            var itemIndex = GetItemIndex(e.Source as Visual);
            // _listBox is filled here because GetItemIndex found an item and called GetListBox;
            // the comparison avoids re-setting the same index on every move.
            if (_listBox is not null && itemIndex >= 0 && _listBox.SelectedIndex != itemIndex)
                _listBox.SelectedIndex = itemIndex;
        }

        private int GetItemIndex(Visual? source)
        {
            // Events usually come from a visual inside the item template, so walk up to the owning
            // ListBoxItem; -1 means the pointer is not over any item.
            while (source is not null && source is not ListBoxItem)
                source = source.GetVisualParent();

            if (source is not ListBoxItem item)
                return -1;

            return GetListBox()?.IndexFromContainer(item) ?? -1;
        }

        private void OnListBoxPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var itemIndex = GetItemIndex(e.Source as Visual);
            if (_listBox is not null && itemIndex >= 0 && itemIndex < _listBox.ItemCount)
            {
                var item = _listBox.Items[itemIndex];
                if (item != null && SelectCommand?.CanExecute(item) == true)
                {
                    SelectCommand.Execute(item);
                    // Marked handled only when the command ran, so a press the command refuses
                    // still reaches the ListBox.
                    e.Handled = true;
                }
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Keys pass straight through to the TextBox while the popup is closed or the list is
            // empty.
            if (PickerPopup == null || !PickerPopup.IsOpen)
                return;

            var listBox = GetListBox();
            if (listBox == null || listBox.ItemCount <= 0)
                return;

            switch (e.Key)
            {
                case Key.Enter:
                    var selectedItem = listBox.SelectedItem;
                    if (selectedItem != null && SelectCommand?.CanExecute(selectedItem) == true)
                        SelectCommand.Execute(selectedItem);
                    // Enter is swallowed even with no selection or a refused command, so it never
                    // reaches the TextBox while the picker is open.
                    e.Handled = true;
                    break;

                case Key.Down:
                    // With 5 items: no selection (-1) gives 0, 2 gives 3, and 4 gives 0.
                    var newIndex = (listBox.SelectedIndex + 1) % listBox.ItemCount; // Wraps to 0 if needed
                    HighlightItemAtIndex(newIndex);
                    e.Handled = true;
                    break;

                case Key.Up:
                    // No selection (-1) and the first item both go to the last one; with 5 items,
                    // 0 gives 4 and 3 gives 2.
                    var prevIndex = listBox.SelectedIndex <= 0
                        ? listBox.ItemCount - 1 // Wrap to bottom
                        : listBox.SelectedIndex - 1;
                    HighlightItemAtIndex(prevIndex);
                    e.Handled = true;
                    break;

                case Key.Escape:
                    // Closing raises Closed, which drops the pointer handlers and the cached
                    // ListBox.
                    PickerPopup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        private void HighlightItemAtIndex(int index)
        {
            // Relies on OnKeyDown having filled the cache through GetListBox just before.
            if (_listBox == null)
                return;

            _listBox.SelectedIndex = index;
            // Keeps the keyboard-chosen item visible when it lies outside the scrolled area.
            _listBox.ScrollIntoView(index);
        }
    }
}
