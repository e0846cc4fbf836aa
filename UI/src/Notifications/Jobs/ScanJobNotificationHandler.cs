/*
 * When a scan job completes, this handler passes the items whose file state changed to the clip
 * viewer, which adds or updates their view models for the scanned storage. Other notifications are
 * ignored.
 */
using BusinessLogic.Jobs;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class ScanJobNotificationHandler : INotificationHandler<JobNotification>
{
    private readonly IClipViewerService _clipViewerService;

    public ScanJobNotificationHandler(IClipViewerService clipViewerService)
    {
        _clipViewerService = clipViewerService;
    }

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification(var completedJob) &&
            completedJob is { JobDefinition: ScanJob scanJob, Payload: ScanJobPayload scanJobPayload })
        {
            // The single storage id is wrapped in a one-element collection expression, and the
            // handler's cancellation token is passed through.
            await _clipViewerService.AddOrUpdateItemViewModelsAsync([scanJob.StorageId], scanJobPayload.ItemsWithUpdatedFileState, cancellationToken);
        }
    }
}
