/*
 * Pushes the items produced by a finished add-or-update job into the clip viewer. Every job
 * notification reaches this handler. Only a completed AddOrUpdateItemsJob whose payload is an
 * AddOrUpdateItemsJobPayload passes the pattern match, and anything else is ignored.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class AddOrUpdateItemsJobNotificationHandler(
    IClipViewerService clipViewerService
    ) : INotificationHandler<JobNotification>
{
    private readonly IClipViewerService _clipViewerService = clipViewerService;
    
    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification { CompletedJob: { JobDefinition: AddOrUpdateItemsJob { StorageId: var storageId }, Payload: AddOrUpdateItemsJobPayload { AddedOrUpdatedItemModels: var addedOrUpdatedItemModels } } })
        {
            // The single storage id is passed as a one-element collection expression, together
            // with the payload's item models.
            await _clipViewerService.AddOrUpdateItemViewModelsAsync([storageId], addedOrUpdatedItemModels, cancellationToken);
        }
    }
}
