/*
 * Handles job failure notifications by working out which item and which ProcessedItemJobs flag the
 * failed job belongs to, then asking the item repository to record that job as failed. Only four
 * job definition types map to an item. Any other definition, and any notification that is not a
 * failure with a non-null FailedJob, returns without touching the repository.
 */
using BusinessLogic.Jobs;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Notifications.Jobs;

public sealed class FailedItemJobNotificationHandler(IItemRepository itemRepository) :
    INotificationHandler<JobNotification>
{
    private IItemRepository _itemRepository = itemRepository;

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is not JobFailedNotification { FailedJob: not null } jobFailedNotification)
        {
            return;
        }

        var failedJob = jobFailedNotification.FailedJob;

        // Each known job type yields its item id and the matching flag. For example, an
        // ImageEmbeddingJob for item X gives (Some(X), ProcessedItemJobs.ImageEmbeddingJob), while
        // an unrecognised definition gives (None, ProcessedItemJobs.None).
        var (itemIdOption, processedJob) = failedJob.JobDefinition switch
        {
            MetadataJob metadataJob =>
                (Option.Some(metadataJob.ItemId), Domain.Types.ProcessedItemJobs.MetadataJob),
            GeneratePosterThumbnailJob generatePosterThumbnailJob =>
                (Option.Some(generatePosterThumbnailJob.ItemId), Domain.Types.ProcessedItemJobs.GeneratePosterThumbnailJob),
            GenerateThumbnailsJob generateThumbnailsJob =>
                (Option.Some(generateThumbnailsJob.ItemId), Domain.Types.ProcessedItemJobs.GenerateThumbnailsJob),
            ImageEmbeddingJob imageEmbeddingJob =>
                (Option.Some(imageEmbeddingJob.ItemId), Domain.Types.ProcessedItemJobs.ImageEmbeddingJob),
            _ => (Option.None<Domain.Models.ItemId>(), Domain.Types.ProcessedItemJobs.None)
        };

        // The None arm from the switch ends here, so ProcessedItemJobs.None is never written to
        // the repository.
        if (itemIdOption is not Some<Domain.Models.ItemId>(var itemId))
        {
            return;
        }

        // Data access settings are fetched from AppInfo on each call instead of being stored in
        // the handler.
        await _itemRepository.MarkItemJobAsFailedAsync(AppInfo.GetDataAccessSettings(), itemId, processedJob,
            cancellationToken).ConfigureAwait(false);
    }
}
