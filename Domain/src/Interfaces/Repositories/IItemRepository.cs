/*
 * Declares the storage contract for media items, their per-path storage entries, asset checksums,
 * scrub counts and a bit-flag record of which processing jobs each item has done or failed. Every
 * method takes DataAccessSettings first and an optional CancellationToken last, so each call names
 * the data-access settings it works against. Job state is changed through the Mark and Clear
 * methods, and the job queries select items by the ProcessedItemJobs values passed in.
 */
using Domain.Models;
using Domain.Types;

namespace Domain.Interfaces.Repositories
{
    public interface IItemRepository
    {
        /// <summary>
        /// Takes a batch of ItemModel values and returns an ItemModel sequence, so many items can
        /// be added or updated in one call.
        /// </summary>
        Task<IEnumerable<ItemModel>> AddOrUpdateItemsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<ItemModel> itemModels,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Hiding and unhiding work on one ItemId per call, unlike the batch lookups below.
        /// </summary>
        Task HideItemAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            CancellationToken cancellationToken = default);

        Task UnhideItemAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Looks items up by StorageId, while GetItemsByIdsAsync looks them up by ItemId.
        /// </summary>
        Task<IEnumerable<ItemModel>> GetItemsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<StorageId> storageIds,
            CancellationToken cancellationToken = default);

        Task<IEnumerable<ItemModel>> GetItemsByIdsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<ItemId> itemIds,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// unprocessedJobs is a flags value, so one call can name several jobs, for example
        /// MetadataJob | GenerateThumbnailsJob, which is 1 | 4 = 5.
        /// </summary>
        Task<IEnumerable<ItemModel>> GetItemsWithUnprocessedJobsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<StorageId> storageIds,
            ProcessedItemJobs unprocessedJobs,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Resume interrupted pipeline jobs: find items that HAVE already-done jobs
        /// and are missing unprocessed jobs, excluding items with all required jobs done.
        /// </summary>
        Task<IEnumerable<ItemModel>> GetItemsWithProcessedJobsAndUnprocessedJobsAsync(
            DataAccessSettings dataAccessSettings,
            ProcessedItemJobs processedJobs,
            ProcessedItemJobs unprocessedJobs,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get shared items (parent of storage items with different StorageIds) that are missing
        /// required jobs not in their ProcessedJobs. Used for crash recovery where a shared item
        /// was processed before but its required jobs weren't completed.
        /// </summary>
        Task<IEnumerable<ItemModel>> GetSharedItemsNeedingResumeAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<ItemId> sharedItemIds,
            ProcessedItemJobs requiredJobs,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Clear specific bits from ProcessedJobs and FailedJobs so the orchestrator
        /// will retry jobs for the given items. Used for manual re-run and auto-resume.
        /// </summary>
        Task ClearFailedItemJobsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<ItemId> itemIds,
            ProcessedItemJobs jobs,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Each element of the outer sequence is its own read-only list of AssetIdentity values, so
        /// several lists go in one call.
        /// </summary>
        Task<IEnumerable<ItemModel>> GetItemsByAssetIdentityCollectionsAsync(
            DataAccessSettings dataAccessSettings,
            IEnumerable<IReadOnlyList<AssetIdentity>> assetIdentityCollections,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// A storage item is addressed by StorageId, ItemId and NormalizedPath together; the two
        /// update methods below take the same three keys.
        /// </summary>
        Task<StorageItemModel> GetStorageItemAsync(
            DataAccessSettings dataAccessSettings,
            StorageId storageId,
            ItemId itemId,
            NormalizedPath path,
            CancellationToken cancellationToken = default);

        Task UpdateStorageItemFileStateAsync(
            DataAccessSettings dataAccessSettings,
            StorageId storageId,
            ItemId itemId,
            NormalizedPath path,
            FileState fileState,
            CancellationToken cancellationToken = default);

        Task UpdateStorageItemChecksumAsync(
            DataAccessSettings dataAccessSettings,
            StorageId storageId,
            ItemId itemId,
            NormalizedPath path,
            Checksum checksum,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Keys are AssetId values in a dictionary, so each asset can carry only one checksum per
        /// call.
        /// </summary>
        Task UpdateAssetChecksumsAsync(
            DataAccessSettings dataAccessSettings,
            IReadOnlyDictionary<AssetId, Checksum> assetChecksums,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// job is a ProcessedItemJobs flags value and the result is the same flags type;
        /// MarkItemJobAsFailedAsync and MarkItemJobAsUnprocessedAsync share this shape.
        /// </summary>
        Task<ProcessedItemJobs> MarkItemJobAsProcessedAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            ProcessedItemJobs job,
            CancellationToken cancellationToken = default);

        Task<ProcessedItemJobs> MarkItemJobAsFailedAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            ProcessedItemJobs job,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Reading and writing the scrub count are separate calls, so raising it takes a
        /// GetScrubCountAsync followed by an UpdateScrubCountAsync with the new value.
        /// </summary>
        Task<int> GetScrubCountAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            CancellationToken cancellationToken = default);

        Task UpdateScrubCountAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            int scrubCount,
            CancellationToken cancellationToken = default);

        Task<ProcessedItemJobs> MarkItemJobAsUnprocessedAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            ProcessedItemJobs job,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Stores the poster thumbnail's index as a plain int for one item.
        /// </summary>
        Task UpdatePosterThumbnailIndexAsync(
            DataAccessSettings dataAccessSettings,
            ItemId itemId,
            int posterThumbnailIndex,
            CancellationToken cancellationToken = default);
    }
}
