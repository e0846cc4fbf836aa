/*
 * Applies the result of a completed metadata job to the clip viewer's view models for that job's
 * item. Other notifications are ignored, and so are completed jobs whose definition or payload has
 * a different type.
 */
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels.Interfaces;

namespace UI.Notifications.Jobs;

public sealed class MetadataJobNotificationHandler : INotificationHandler<JobNotification>
{
    private readonly IClipViewerService _clipViewerService;

    public MetadataJobNotificationHandler(IClipViewerService clipViewerService)
    {
        _clipViewerService = clipViewerService;
    }

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification(var completedJob) &&
            completedJob is { JobDefinition: MetadataJob metadataJob, Payload: MetadataJobPayload metadataJobPayload })
        {
            await _clipViewerService.UpdateItemViewModelsAsync(metadataJob.ItemId, itemViewModel =>
            {
                // The record's with expression builds a new ItemModel. It replaces the default
                // metadata values and ORs the payload's ProcessedJob flag into ProcessedJobs, so
                // flags set earlier remain set.
                itemViewModel.ItemModel = itemViewModel.ItemModel with
                {
                    DefaultMetadataFieldValues = metadataJobPayload.DefaultMetadataFieldValues,
                    ProcessedJobs = itemViewModel.ItemModel.ProcessedJobs | metadataJobPayload.ProcessedJob
                };
            });
        }
    }
}
