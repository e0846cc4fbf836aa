/*
 * Holds the sidebar's Utilities node: an expandable list of utility filters and the one currently
 * selected, announcing each new selection through the default weak-reference messenger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using UI.Messages.Sidebar;

namespace UI.ViewModels
{
    // Sidebar > Utilities node: only the Hidden filter for now
    public partial class UtilitiesViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _isExpanded = true;

        [ObservableProperty]
        private MediaFilterViewModel? _selectedUtility;

        /// <summary>
        /// Built once per instance with a single entry, the Hidden media filter.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<MediaFilterViewModel> UtilityFilters { get; } =
            new System.Collections.Generic.List<MediaFilterViewModel>
            {
                new MediaFilterViewModel(
                    Localization.Localized.SidebarUtilityHiddenTitle,
                    "avares://" + App.AssemblyName + "/Assets/SVG/hideClip.svg",
                    Domain.Types.MediaFilterType.HIDDEN)
            };

        // Deselects the active utility (used when another filter is applied)
        public void Deselect()
        {
            SelectedUtility = null;
        }

        /// <summary>
        /// Only a non-null selection marks the filter as loading and sends the message, so clearing
        /// through Deselect notifies nobody.
        /// </summary>
        partial void OnSelectedUtilityChanged(MediaFilterViewModel? value)
        {
            if (value != null)
            {
                value.SetLoadingState(true);
                WeakReferenceMessenger.Default.Send(new SelectedUtilityChangedMessage(value));
            }
        }
    }
}
