/*
 * Turns each completed scan job into an AddOrUpdateItemsJob carrying the scan's storage root,
 * storage id, discovered item models and settings snapshot, with an empty final collection.
 */
using Domain.Models;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Jobs;

/// <summary>
///     Handles job notifications to add or update the items discovered by a completed scan job.
/// </summary>
public sealed class ScanJobNotificationHandler(
    IJobManager jobManager,
    AddOrUpdateItemsJobFactory addOrUpdateItemsJobFactory)
    : INotificationHandler<JobNotification>
{
    /// <inheritdoc />
    public async Task Handle(
        JobNotification notification,
        CancellationToken cancellationToken = default)
    {
        // Other notifications, other job types, and a completed scan whose payload is not a
        // ScanJobPayload, including a null payload, are ignored.
        if (notification is JobCompletedNotification(CompletedJob
            {
                JobDefinition: ScanJob scanJob,
                Payload: ScanJobPayload payload
            }))
            await jobManager.AddJob<AddOrUpdateItemsJob>(addOrUpdateItemsJobFactory(
                scanJob.StorageRoot,
                scanJob.StorageId,
                payload.DiscoveredItemModels,
                scanJob.SettingsSnapshot,
                []));
    }
}
