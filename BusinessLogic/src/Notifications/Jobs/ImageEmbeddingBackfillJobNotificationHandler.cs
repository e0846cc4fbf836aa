/*
 * Enqueues image embedding jobs for items whose thumbnails were still being generated when the
 * embedding model download finished. On that download's completion it records the item ids of
 * active thumbnail jobs lacking an embedding job, then runs the add-jobs command; when one of
 * those recorded thumbnail jobs later completes, its id is removed and an embedding job is added
 * if still absent and allowed. The id set is the only state shared between the two notification
 * paths.
 */
using System.Collections.Concurrent;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using BusinessLogic.Extensions;
using Domain.Behaviours;

namespace BusinessLogic.Notifications.Jobs;

/// <summary>
///     Handles job notifications to enqueue image embedding jobs once the embedding model has been downloaded
///     or an awaited thumbnail job has completed.
/// </summary>
public sealed class ImageEmbeddingBackfillJobNotificationHandler(
    ICommandHandler<AddJobsNotRequiringStorageCommand> addJobsNotRequiringStorageCommandHandler,
    IItemRepository itemRepository,
    IJobManager jobManager,
    ImageEmbeddingJobFactory imageEmbeddingJobFactory)
    : INotificationHandler<JobNotification>
{
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<ItemId, byte>
        _itemIdsAwaitingThumbnails = new();

    /// <inheritdoc />
    public async Task Handle(
        JobNotification notification,
        CancellationToken cancellationToken = default)
    {
        if (notification is JobCompletedNotification(CompletedJob completedJob))
            switch (completedJob.JobDefinition)
            {
                case DownloadSigLip2ModelJob:
                {
                    // Recording happens before the command runs, so thumbnail jobs active at that
                    // moment are captured.
                    RecordItemsAwaitingThumbnails();
                    await addJobsNotRequiringStorageCommandHandler.Handle(
                        new AddJobsNotRequiringStorageCommand(),
                        cancellationToken).ConfigureAwait(false);
                    break;
                }
                // TryRemove both tests and clears the id, so each recorded item triggers at most
                // one check; completions of unrecorded items fall through.
                case GenerateThumbnailsJob { ItemId: var itemId }
                    when _itemIdsAwaitingThumbnails.TryRemove(itemId, out _):
                    await EnsureImageEmbeddingJobAsync(itemId, cancellationToken).ConfigureAwait(false);
                    break;
            }
    }

    /// <summary>
    /// Records each item id referenced by an in-flight (queued or running) <see cref="GenerateThumbnailsJob"/> that
    /// does not already have an active <see cref="ImageEmbeddingJob"/>.
    /// </summary>
    /// <remarks>
    /// Recording these item ids lets an embedding job be enqueued once the thumbnail job completes.
    /// </remarks>
    private void RecordItemsAwaitingThumbnails()
    {
        // One snapshot is materialized so both queries below see the same job list.
        var activeJobs = jobManager.GetAllJobs().GetActiveJobs().ToArray();
        var itemIdsWithEmbeddingJob = activeJobs
            .Where(j => j.JobDefinition is ImageEmbeddingJob)
            .GetItemIdsForItemRelatedJobs()
            .ToHashSet();
        foreach (var itemId in activeJobs
                     .Where(j => j.JobDefinition is GenerateThumbnailsJob)
                     .GetItemIdsForItemRelatedJobs()
                     .Where(itemId => !itemIdsWithEmbeddingJob.Contains(itemId)))
            _itemIdsAwaitingThumbnails.TryAdd(itemId, 0);
    }

    private async Task EnsureImageEmbeddingJobAsync(ItemId itemId, CancellationToken cancellationToken)
    {
        // Re-checked here because an embedding job may have been added since the id was recorded.
        if (jobManager.GetAllJobs().GetActiveJobs()
                .TryGetJobIdentifierForItem<ImageEmbeddingJob>(itemId) is not None<JobIdentifier>)
            return;

        var itemModel = (await itemRepository.GetItemsByIdsAsync(
            AppInfo.GetDataAccessSettings(),
            [itemId],
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        // An item no longer found, or one that CanAddImageEmbeddingJob rejects, gets no job.
        if (itemModel is null || !itemModel.CanAddImageEmbeddingJob())
            return;

        // The job takes the item's storage ids, id and identifier, with an empty final collection.
        await jobManager.AddJob<ImageEmbeddingJob>(imageEmbeddingJobFactory(
            itemModel.StorageItems.GetStorageIds(),
            itemModel.Id,
            itemModel.Identifier,
            [])).ConfigureAwait(false);
    }
}
