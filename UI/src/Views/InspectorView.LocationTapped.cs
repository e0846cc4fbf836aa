/*
 * Handles a tap on an inspector location entry by passing its bound location item to the view
 * model's OpenLocation.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Canopy.ViewModels;
using UI.Views.Inspector.InspectorListItem;

namespace UI.Views;

public partial class InspectorView : UserControl
{
    #region Methods

    public void Location_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not InspectorViewModel model)
            return;

        // Taps from anything other than a Border bound to a location item are ignored.
        if (sender is Border c && c.DataContext is InspectorListItemLocation location)
            model.OpenLocation(location);
    }

    #endregion
}
