/*
 * Reacts to a completed job notification whose job definition is an AddOrUpdateItemsJob, passing
 * the job's storage id, storage root and settings snapshot, together with the item models from its
 * payload, to EnsureJobs. Failed jobs, other job types and other notification types are ignored.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Jobs;

public sealed class AddOrUpdateItemsJobNotificationHandler(IItemJobsService itemJobsService) :
    INotificationHandler<JobNotification>
{
    private IItemJobsService _itemJobsService = itemJobsService;

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        // All three patterns must match. A completed AddOrUpdateItemsJob whose payload is missing
        // or of another type therefore does nothing, and so does a completion with a null
        // CompletedJob.
        if (notification is JobCompletedNotification { CompletedJob: not null } jobCompletedNotification &&
            jobCompletedNotification.CompletedJob.JobDefinition is AddOrUpdateItemsJob job &&
            jobCompletedNotification.CompletedJob.Payload is AddOrUpdateItemsJobPayload payload)
        {
            await _itemJobsService.EnsureJobs(job.StorageId, job.StorageRoot, job.SettingsSnapshot,
                payload.AddedOrUpdatedItemModels, cancellationToken).ConfigureAwait(false);
        }
    }
}
