/*
 * Routes volume events to the storage service. A mounted volume's root is added or refreshed, an
 * unmounted one is removed, and the service then publishes any resulting storage state change.
 */
using BusinessLogic.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Volumes;

internal sealed class VolumeChangedNotificationHandler : INotificationHandler<VolumeChangedNotification>
{
    private readonly IStorageService _storageService;

    public VolumeChangedNotificationHandler(IStorageService storageService)
    {
        _storageService = storageService;
    }

    public async Task Handle(VolumeChangedNotification notification, CancellationToken cancellationToken = default)
    {
        // Other subtypes fall through unhandled. Both subtypes arrive here because the handler is
        // registered for the abstract base.
        switch (notification)
        {
            case VolumeMountedNotification volumeMountedNotification:
                await _storageService.AddOrUpdateStorageAsync(volumeMountedNotification.StorageRoot, cancellationToken).ConfigureAwait(false);
                break;

            case VolumeUnmountedNotification volumeUnmountedNotification:
                await _storageService.RemoveStorageAsync(volumeUnmountedNotification.StorageRoot, cancellationToken).ConfigureAwait(false);
                break;
        }
    }
}
