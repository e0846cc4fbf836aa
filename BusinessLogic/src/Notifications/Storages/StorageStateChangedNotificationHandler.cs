/*
 * Responds to a storage's state changing by looking up the storage, then acting on the optional
 * root carried in the notification. An absent root cancels the storage's active cancellable jobs
 * and removes the ones that were actually cancelled. A present root makes sure jobs exist for
 * every item in that storage that still has unfinished processing. Unknown storages are ignored.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Notifications.Storages;

public class StorageStateChangedNotificationHandler(IStorageRepository storageRepository,
    IItemRepository itemRepository,
    IJobManager jobManager,
    IItemJobsService itemJobsService,
    ISettings settings) :
    INotificationHandler<StorageStateChangedNotification>
{
    private readonly IStorageRepository _storageRepository = storageRepository;
    private readonly IItemRepository _itemRepository = itemRepository;
    private readonly IJobManager _jobManager = jobManager;
    private readonly IItemJobsService _itemJobsService = itemJobsService;
    private readonly ISettings _settings = settings;

    public async Task Handle(StorageStateChangedNotification notification, CancellationToken cancellationToken = default)
    {
        var storageModel =
            await _storageRepository.GetStorageByIdentifierAsync(AppInfo.GetDataAccessSettings(),
                notification.StorageIdentifier, cancellationToken).ConfigureAwait(false);

        if (storageModel is null)
        {
            return;
        }

        // Deconstructs the notification and keeps only its second value, the optional root; the
        // identifier was already used for the lookup above.
        if (notification is not var (_, storageRootOption))
        {
            return;
        }

        if (storageRootOption is None<Domain.Models.StorageRoot>)
        {
            // The Select is lazy, so the job list is only enumerated inside CancelJobsAsync.
            var jobIdentifiersToCancel = _jobManager.GetActiveCancellableJobsForStorageDisconnect(storageModel.Id)
                .Select(static job => job.Identifier);

            var cancelledJobIdentifiers = await _jobManager.CancelJobsAsync(jobIdentifiersToCancel)
                .ConfigureAwait(false);

            // Only the identifiers that CancelJobsAsync returns are removed, so a job that could
            // not be cancelled stays registered.
            await _jobManager.RemoveJobsAsync(cancelledJobIdentifiers).ConfigureAwait(false);
            return;
        }

        if (storageRootOption is not Some<Domain.Models.StorageRoot>(var storageRoot))
        {
            return;
        }

        // The spread copies the thumbnail count table into a new collection, so the snapshot does
        // not share the settings object's table.
        var settingsSnapshot = new SettingsSnapshot(_settings.GeneralSettingsThumbnailOffset,
            _settings.GeneralSettingsThumbnailSize,
            [.. _settings.GeneralSettingsThumbnailCountTable]);

        // The four flags are OR-ed together, so an item is returned if any one of those jobs is
        // still unprocessed, and only items in this one storage are queried.
        var itemModels =
            await _itemRepository.GetItemsWithUnprocessedJobsAsync(AppInfo.GetDataAccessSettings(), [storageModel.Id],
                Domain.Types.ProcessedItemJobs.MetadataJob | Domain.Types.ProcessedItemJobs.GeneratePosterThumbnailJob |
                Domain.Types.ProcessedItemJobs.GenerateThumbnailsJob | Domain.Types.ProcessedItemJobs.ImageEmbeddingJob,
                cancellationToken).ConfigureAwait(false);

        await _itemJobsService.EnsureJobs(storageModel.Id, storageRoot, settingsSnapshot, itemModels,
            cancellationToken).ConfigureAwait(false);
    }
}
