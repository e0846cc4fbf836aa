/*
 * Builds the storage list view and marks right-button presses on its list box handled before the
 * list or its items receive them.
 */
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace UI.Views;

public partial class StorageListView : UserControl
{
    public StorageListView()
    {
        InitializeComponent();

        // Tunnel routing runs this on the way down, before the items' own press handlers.
        StorageListBox?.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                {
                    e.Handled = true;
                }
            },
            RoutingStrategies.Tunnel);
    }
}
