/*
 * Updates an item's processed-job flags after an ImageEmbeddingJob finishes, whether it succeeds
 * or fails. On completion the payload's flag is added. On failure the failure object says which
 * flags to add and which to clear. Both paths go through the clip viewer service's per-item update
 * callback.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class ImageEmbeddingJobNotificationHandler(
    IClipViewerService clipViewerService
    ) : INotificationHandler<JobNotification>
{
    private IClipViewerService _clipViewerService = clipViewerService;

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        // Success path: the payload's single processed flag is OR-ed into the item's existing
        // flags.
        if (notification is JobCompletedNotification { CompletedJob: { JobDefinition: ImageEmbeddingJob { ItemId: var itemId }, Payload: ImageEmbeddingJobPayload imageEmbeddingJobPayload } })
        {
            await _clipViewerService.UpdateItemViewModelsAsync(
                itemId,
                itemViewModel =>
                {
                    itemViewModel.ItemModel = itemViewModel.ItemModel with
                    {
                        ProcessedJobs = itemViewModel.ItemModel.ProcessedJobs | imageEmbeddingJobPayload.ProcessedJob
                    };
                }
            );
        } else if (notification is JobFailedNotification { FailedJob: { JobDefinition: ImageEmbeddingJob { ItemId: var failedItemId }, Failure: ImageEmbeddingJobFailure { ProcessedJobs: var processedJobs, UnprocessedJobs: var unprocessedJobs } } })
        {
            // Failure path, reached only when the failure object is an ImageEmbeddingJobFailure.
            await _clipViewerService.UpdateItemViewModelsAsync(
                failedItemId,
                itemViewModel =>
                {
                    // The OR runs before the mask, so a flag listed as both processed and
                    // unprocessed ends up cleared. For example, current 001, processed 010 and
                    // unprocessed 001 give 011 & 110 = 010.
                    itemViewModel.ItemModel = itemViewModel.ItemModel with
                    {
                        ProcessedJobs = (itemViewModel.ItemModel.ProcessedJobs | processedJobs) & ~unprocessedJobs
                    };
                }
            );
        }
    }
}
