/*
 * Propagates a storage going online or offline to the storage list, the inspector, the clip viewer
 * context menu and the web app's section. The storage list is updated first. Only if it returns a
 * storage view model do the UI-thread updates run, in a synchronous step and then an awaited
 * asynchronous one.
 */
using Avalonia.Threading;
using BusinessLogic.Notifications.Storages;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels;
using UI.ViewModels.WebApp.Mappings;

namespace UI.Notifications.Storages;

public class StorageStateChangedNotificationHandler(
    InspectorViewModel inspectorViewModel,
    StorageListViewModel storageListViewModel,
    ClipViewerWebApp clipViewerWebApp,
    ClipViewerContextMenuViewModel clipViewerContextMenuViewModel
) : INotificationHandler<StorageStateChangedNotification>
{
    private readonly InspectorViewModel _inspectorViewModel = inspectorViewModel;
    private readonly StorageListViewModel _storageListViewModel = storageListViewModel;
    private readonly ClipViewerWebApp _clipViewerWebApp = clipViewerWebApp;
    private readonly ClipViewerContextMenuViewModel _clipViewerContextMenuViewModel = clipViewerContextMenuViewModel;
    
    public async Task Handle(StorageStateChangedNotification notification, CancellationToken cancellationToken = default)
    {
        // A null notification is ignored.
        if (notification is null)
        {
            return;
        }
        var (storageId, storageRootOption) = notification;
        // The storage counts as online exactly when the notification carries a Some storage root.
        var isOnline = storageRootOption is FenleNex.Win.SharedDependencies.Utilities.Option.Some<Domain.Models.StorageRoot>;
        // UpdateStorageState returns an option, and a None result skips every other update.
        if (_storageListViewModel.UpdateStorageState(storageId, isOnline) is FenleNex.Win.SharedDependencies.Utilities.Option.Some<StorageViewModel> some)
        {
            some.Deconstruct(out var storageViewModel);

            // Invoke blocks until the inspector and context menu have been updated on the UI
            // thread, so both finish before the web app section update starts.
            Dispatcher.UIThread.Invoke(() =>
            {
                _inspectorViewModel.InspectorStorageListViewModel.UpdateStorage(storageViewModel.Id, isOnline);
                _clipViewerContextMenuViewModel.UpdateStorageState();
            });

            // InvokeAsync runs the async section update on the UI thread, and awaiting it keeps
            // Handle open until that update completes.
            await Dispatcher.UIThread.InvokeAsync(() => _clipViewerWebApp.WebAppViewModel.UpdateSectionAsync(storageViewModel.ToSectionDescriptor()));
        }
    }
}
