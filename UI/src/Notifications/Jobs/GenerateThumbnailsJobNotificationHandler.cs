/*
 * Applies the result of a completed GenerateThumbnailsJob to the matching item's view models: it
 * records the new scrub count and the processed-job flag. Any other notification is ignored.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class GenerateThumbnailsJobNotificationHandler(
    IClipViewerService clipViewerService
    ) : INotificationHandler<JobNotification>
{
    private readonly IClipViewerService _clipViewerService = clipViewerService;

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification { CompletedJob: { JobDefinition: GenerateThumbnailsJob { ItemId: var itemId }, Payload: GenerateThumbnailsJobPayload generateThumbnailsJobPayload } })
        {
            await _clipViewerService.UpdateItemViewModelsAsync(itemId, itemViewModel =>
            {
                // ScrubCount is overwritten with the payload's value, while ProcessedJobs only
                // gains the payload's flag through OR, so flags set earlier by other jobs are
                // kept.
                itemViewModel.ItemModel = itemViewModel.ItemModel with
                {
                    ScrubCount = generateThumbnailsJobPayload.ScrubCount,
                    ProcessedJobs = itemViewModel.ItemModel.ProcessedJobs | generateThumbnailsJobPayload.ProcessedJob
                };
            });
        }
    }
}
