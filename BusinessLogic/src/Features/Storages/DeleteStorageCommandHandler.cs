/*
 * Deletes a storage and cleans up what depends on it in stages, each with its own failure
 * handling. Handle cancels and removes the storage's active jobs, splits its items into exclusive
 * and shared ones, deletes the storage and gathers shared items to resume, wrapping any failure
 * there in DataAccessException. Embeddings of exclusive items are then deleted, failing as
 * VectorStoreException, and their thumbnail folders are removed with failures only logged. Last,
 * jobs are ensured for the gathered shared items, grouped by the storage and root they are still
 * reachable through.
 */
using Domain.Constants;
using Domain.Behaviours;
using Domain.Exceptions;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.Logging;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Storages;

public sealed class DeleteStorageCommandHandler : ICommandHandler<DeleteStorageCommand>
{
    private readonly IStorageRepository _storageRepository;
    private readonly IItemRepository _itemRepository;
    private readonly IEmbeddingRepository _embeddingRepository;
    private readonly IJobManager _jobManager;
    private readonly IStorageService _storageService;
    private readonly IItemJobsService _itemJobsService;
    private readonly ISettings _settings;
    private readonly ILogger<DeleteStorageCommandHandler> _logger;

    public DeleteStorageCommandHandler(
        IStorageRepository storageRepository,
        IItemRepository itemRepository,
        IEmbeddingRepository embeddingRepository,
        IJobManager jobManager,
        IStorageService storageService,
        IItemJobsService itemJobsService,
        ISettings settings,
        ILogger<DeleteStorageCommandHandler> logger)
    {
        _storageRepository = storageRepository;
        _itemRepository = itemRepository;
        _embeddingRepository = embeddingRepository;
        _jobManager = jobManager;
        _storageService = storageService;
        _itemJobsService = itemJobsService;
        _settings = settings;
        _logger = logger;
    }

    public async Task Handle(DeleteStorageCommand command, CancellationToken cancellationToken = default)
    {
        var itemIdentifiers = Array.Empty<ItemIdentifier>();
        var itemsToResumeByStorage = new Dictionary<(StorageId StorageId, StorageRoot StorageRoot), List<ItemModel>>();

        try
        {
            // Cancel indexing jobs for the storage before attempting deletion.
            var jobIdentifiers = _jobManager
                .GetActiveCancellableJobsForStorage(command.StorageId)
                .Select(job => job.Identifier);

            // The identifiers returned by CancelJobsAsync, not the original list, are what get
            // removed.
            var cancelledJobs = await _jobManager
                .CancelJobsAsync(jobIdentifiers)
                .ConfigureAwait(false);

            await _jobManager.RemoveJobsAsync(cancelledJobs).ConfigureAwait(false);

            var itemsToDelete = (await _itemRepository.GetItemsAsync(
                    AppInfo.GetDataAccessSettings(), [command.StorageId], cancellationToken)
                .ConfigureAwait(false))
                .ToArray();

            // An item whose storage items all belong to this storage is exclusive, and its
            // identifier drives embedding and thumbnail deletion. An item with no storage items is
            // exclusive too, because All is true on an empty list.
            itemIdentifiers = itemsToDelete
                .Where(itemModel => itemModel.StorageItems.All(storageItemModel => storageItemModel.StorageId == command.StorageId))
                .Select(itemModel => itemModel.Identifier)
                .ToArray();

            // The two filters are complementary, so each item lands in exactly one group. Shared
            // items keep their data and are only collected by id for resumption.
            var sharedItemIds = itemsToDelete
                .Where(itemModel => itemModel.StorageItems.Any(storageItemModel => storageItemModel.StorageId != command.StorageId))
                .Select(itemModel => itemModel.Id)
                .ToArray();

            await _storageRepository.DeleteStorageAsync(AppInfo.GetDataAccessSettings(), command.StorageId,
                cancellationToken).ConfigureAwait(false);

            itemsToResumeByStorage = await GetItemsToResumeByStorageAsync(command.StorageId, sharedItemIds, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Every failure in this stage, cancellation included, is logged and rethrown as
            // DataAccessException, so no later stage runs.
            _logger.LogError(exception, "Failed to delete storage {StorageId} from data access", command.StorageId);
            throw new DataAccessException($"Failed to delete storage {command.StorageId.Value}.", exception);
        }

        try
        {
            // A failure here leaves the storage deleted and stops before thumbnail cleanup and job
            // resumption.
            await _embeddingRepository.DeleteAsync(
                AppInfo.GetVectorStoreSettings(),
                itemIdentifiers, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Storage {StorageId} was removed, but vector store cleanup failed", command.StorageId);
            throw new VectorStoreException(
                $"Storage {command.StorageId.Value} was removed, but embedding cleanup failed.", exception);
        }

        try
        {
            // Directory deletion is synchronous, so it runs on the thread pool. The token only
            // prevents the work if it is cancelled before the task starts.
            await Task.Run(() =>
            {
                foreach (var itemIdentifier in itemIdentifiers)
                {
                    var thumbnailFolderPath = itemIdentifier.GetThumbnailFolderPath(AppInfo.ThumbnailsFolderPath);

                    if (Directory.Exists(thumbnailFolderPath))
                    {
                        Directory.Delete(thumbnailFolderPath, true);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Thumbnail failures are swallowed, so shared items are still resumed afterwards.
            _logger.LogError(exception, "Storage {StorageId} was removed, but thumbnail cleanup failed", command.StorageId);
        }

        // One snapshot of the thumbnail settings is shared by every EnsureJobs call; ToArray
        // copies the count table at this point.
        var settingsSnapshot = new SettingsSnapshot(_settings.GeneralSettingsThumbnailOffset,
            _settings.GeneralSettingsThumbnailSize,
            _settings.GeneralSettingsThumbnailCountTable.ToArray());

        foreach (var (storageKey, items) in itemsToResumeByStorage)
        {
            var (resumeStorageId, storageRoot) = storageKey;

            await _itemJobsService
                .EnsureJobs(resumeStorageId, storageRoot, settingsSnapshot, items, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Queues each shared item still needing required processing under one other storage whose root
    /// currently resolves. Returns an empty dictionary when there are no shared ids or none need
    /// resuming.
    /// </summary>
    private async Task<Dictionary<(StorageId StorageId, StorageRoot StorageRoot), List<ItemModel>>> GetItemsToResumeByStorageAsync(
        StorageId removedStorageId,
        IEnumerable<ItemId> sharedItemIds,
        CancellationToken cancellationToken)
    {
        var sharedItemIdList = sharedItemIds.ToArray();
        if (sharedItemIdList.Length == 0)
        {
            return [];
        }

        var sharedItemsNeedingResume = await _itemRepository.GetSharedItemsNeedingResumeAsync(
                AppInfo.GetDataAccessSettings(),
                sharedItemIdList,
                ProcessedItemJobsDefinitions.RequiredProcessedJobs,
                cancellationToken)
            .ConfigureAwait(false);
        var sharedItemsNeedingResumeList = sharedItemsNeedingResume.ToArray();

        if (sharedItemsNeedingResumeList.Length == 0)
        {
            return [];
        }

        // Failed flags are cleared in the repository before grouping, so items later skipped for
        // lack of a usable storage still end up with cleared flags.
        await _itemRepository.ClearFailedItemJobsAsync(
            AppInfo.GetDataAccessSettings(),
            sharedItemsNeedingResumeList.Select(item => item.Id),
            ProcessedItemJobsDefinitions.RequiredProcessedJobs,
            cancellationToken).ConfigureAwait(false);

        // The in-memory copies are updated to match: FailedJobs 0b0110 with required jobs 0b0011
        // gives 0b0100.
        sharedItemsNeedingResumeList = sharedItemsNeedingResumeList
            .Select(item => item with
            {
                FailedJobs = item.FailedJobs & ~(ProcessedItemJobsDefinitions.RequiredProcessedJobs)
            })
            .ToArray();

        var storages = await _storageRepository.GetStoragesAsync(AppInfo.GetDataAccessSettings(), cancellationToken)
            .ConfigureAwait(false);
        var storagesById = storages.ToDictionary(storage => storage.Id);

        var itemsToResumeByStorage = new Dictionary<(StorageId StorageId, StorageRoot StorageRoot), List<ItemModel>>();

        foreach (var itemModel in sharedItemsNeedingResumeList)
        {
            foreach (var storageItemModel in itemModel.StorageItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Skips storage items on the removed storage, on storages not in the loaded list,
                // or whose identifier the storage service resolves to no root.
                if (storageItemModel.StorageId == removedStorageId
                    || !storagesById.TryGetValue(storageItemModel.StorageId, out var storageModel)
                    || _storageService.GetStorageRoot(storageModel.Identifier) is not Some<StorageRoot> storageRoot)
                {
                    continue;
                }

                // Keying by storage id and resolved root lets items of the same storage share one
                // EnsureJobs call.
                var storageKey = (storageModel.Id, storageRoot.Value);

                if (!itemsToResumeByStorage.TryGetValue(storageKey, out var items))
                {
                    items = [];
                    itemsToResumeByStorage.Add(storageKey, items);
                }

                items.Add(itemModel);
                // Stopping at the first usable storage queues each item at most once, even when
                // several other storages hold it.
                break;
            }
        }

        return itemsToResumeByStorage;
    }
}
