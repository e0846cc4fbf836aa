/*
 * Marks an item's poster thumbnail as processed once its GeneratePosterThumbnailJob completes, by
 * updating the item's view models through the clip viewer service. Other notifications fall
 * through the pattern match untouched.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class GeneratePosterThumbnailJobNotificationHandler(
    IClipViewerService clipViewerService
    ) : INotificationHandler<JobNotification>
{
    private readonly IClipViewerService _clipViewerService = clipViewerService;
    
    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification { CompletedJob: { JobDefinition: GeneratePosterThumbnailJob { ItemId: var itemId }, Payload: GeneratePosterThumbnailJobPayload generatePosterThumbnailJobPayload } })
        {
            // The service receives the item id and a callback that it applies to that item's view
            // models.
            await _clipViewerService.UpdateItemViewModelsAsync(itemId, itemViewModel =>
            {
                // The record is replaced with a copy, and the payload's flag is OR-ed in so
                // earlier flags survive. For example, flags A plus payload B give A|B.
                itemViewModel.ItemModel = itemViewModel.ItemModel with
                {
                    ProcessedJobs = itemViewModel.ItemModel.ProcessedJobs | generatePosterThumbnailJobPayload.ProcessedJob
                };
            });
        }
    }
}
