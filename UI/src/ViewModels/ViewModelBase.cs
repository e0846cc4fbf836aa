/*
 * Common base giving every view model property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
