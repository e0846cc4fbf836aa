/*
 * Mirrors the clip viewer's sort state for toolbar bindings and turns toolbar commands into sort
 * requests sent over the messenger. On construction it subscribes to sort-state change messages
 * and asks for the current state. Both the answer and later changes go through ApplySortState,
 * which stores the state and refreshes the derived flags. Commands never edit the stored state;
 * they only send requests.
 */
using Avalonia.Threading;
using UI.Messages.ClipViewer;
using UI.Models.Toolbar;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;

namespace UI.ViewModels
{
    public partial class ToolbarViewModel : ViewModelBase, IRecipient<ClipViewerSortStateChangedMessage>
    {
        private readonly IMessenger _messenger;
        /// <summary>
        /// Starting state, kept until the constructor's request is answered or a change message
        /// arrives.
        /// </summary>
        private ClipViewerSortState _sortState = new(false, ClipViewerSortKey.Name, false, false);

        public SearchViewModel SearchViewModel { get; }
        public ClipViewerSortState SortState => _sortState;
        public bool IsSortVisible => SortState.IsAllItems;
        public bool IsNameSortSelected => SortState.Key == ClipViewerSortKey.Name;
        public bool IsCreationDateSortSelected => SortState.Key == ClipViewerSortKey.CreationDate;
        public bool IsAscendingSortSelected => !SortState.IsDescending;
        public bool IsDescendingSortSelected => SortState.IsDescending;

        // === CONSTRUCTORS ==========================================================================================

        public ToolbarViewModel(SearchViewModel searchViewModel, IMessenger messenger)
        {
            SearchViewModel = searchViewModel;
            _messenger = messenger;
            _messenger.Register<ClipViewerSortStateChangedMessage>(this);

            // Registration comes first so changes sent after this point are not missed; if nothing
            // answers the request, the default state stays.
            var request = _messenger.Send(new ClipViewerSortStateRequestMessage());
            if (request.HasReceivedResponse)
            {
                ApplySortState(request.Response);
            }
        }

        // === MESSAGE HANDLERS ======================================================================================

        public void Receive(ClipViewerSortStateChangedMessage message)
        {
            // Messages may come from any thread. Off the UI thread the update is posted, so
            // bindings see changes on the UI thread, and it runs after Receive returns.
            if (Dispatcher.UIThread.CheckAccess())
            {
                ApplySortState(message.Value);
                return;
            }

            Dispatcher.UIThread.Post(() => ApplySortState(message.Value));
        }

        private void ApplySortState(ClipViewerSortState state)
        {
            // SetProperty raises the SortState change only when the value differs; an equal state
            // returns early, so the flags are not re-announced.
            if (!SetProperty(ref _sortState, state, nameof(SortState)))
            {
                return;
            }

            // These flags are computed from SortState and have no setters, so each needs its own
            // notification.
            OnPropertyChanged(nameof(IsSortVisible));
            OnPropertyChanged(nameof(IsNameSortSelected));
            OnPropertyChanged(nameof(IsCreationDateSortSelected));
            OnPropertyChanged(nameof(IsAscendingSortSelected));
            OnPropertyChanged(nameof(IsDescendingSortSelected));
        }

        // === COMMANDS ===============================================================================================

        [RelayCommand]
        private void SortByName()
        {
            _messenger.Send(new ClipViewerSortRequestedMessage(ClipViewerSortKey.Name));
        }

        [RelayCommand]
        private void SortByCreationDate()
        {
            _messenger.Send(new ClipViewerSortRequestedMessage(ClipViewerSortKey.CreationDate));
        }

        [RelayCommand]
        private void SortAscending()
        {
            // Direction requests carry no key, and key requests carry no direction.
            _messenger.Send(new ClipViewerSortRequestedMessage(isDescending: false));
        }

        [RelayCommand]
        private void SortDescending()
        {
            _messenger.Send(new ClipViewerSortRequestedMessage(isDescending: true));
        }
    }
}
