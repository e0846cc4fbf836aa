/*
 * Hashes each asset file of one item in one storage, saves per-asset and combined checksums, and
 * returns updated copies of the item's models. ExecuteAsync resolves the storage root and the
 * item's entry for that storage. It builds each asset path from the root, the normalized item path
 * and the file name, then hashes the files one by one. Asset checksums are written before the
 * combined checksum, which is derived from them. A missing root or storage entry returns a
 * failure; other exceptions are logged and rethrown, and cancellation is rethrown unlogged.
 */
using BusinessLogic.Interfaces;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Guard;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using FenleNex.Win.SharedDependencies.Utilities.Result;

namespace BusinessLogic.Jobs;

public class HashingJob(
    IHashingService hashingService,
    IItemRepository itemRepository,
    IStorageService storageService,
    ILogger<HashingJob> logger,
    StorageModel storageModel,
    ItemModel itemModel) : JobDefinition<HashingJobPayload, HashingJobFailure>
{
    private readonly IHashingService _hashingService = hashingService;
    private readonly IItemRepository _itemRepository = itemRepository;
    private readonly IStorageService _storageService = storageService;
    private readonly ILogger<HashingJob> _logger = logger;

    public readonly StorageModel StorageModel = storageModel;
    public readonly ItemModel ItemModel = itemModel;

    public override async Task<Result<HashingJobPayload, HashingJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The storage root has to be resolved before any path can be built, so this check
            // comes first.
            if (_storageService.GetStorageRoot(StorageModel.Identifier) is not Some<StorageRoot>(var storageRoot))
            {
                _logger.LogError("Storage root not found for storage: {StorageIdentifier}", StorageModel.Identifier);
                return Result<HashingJobPayload, HashingJobFailure>.Failure(new HashingJobFailure(HashingJobFailureReason.StorageRootNotFound));
            }

            // Only the first entry matching this storage's Id is used; its normalized path locates
            // every asset file.
            var storageItem = ItemModel.StorageItems.FirstOrDefault(si => si.StorageId == StorageModel.Id);
            if (storageItem == null)
            {
                return Result<HashingJobPayload, HashingJobFailure>.Failure(new HashingJobFailure(HashingJobFailureReason.StorageItemNotFound));
            }

            // Keyed by asset Id so checksums can be matched back to assets later; ToDictionary
            // throws if two assets share an Id.
            var pathsByAssetId = ItemModel.Assets.ToDictionary(
                assetModel => assetModel.Id,
                assetModel => new PlatformPath(storageRoot, (string)storageItem.NormalizedItemPath, assetModel.FileName));

            var assetIdsChecksums = await _hashingService.ComputePerFileAsync(pathsByAssetId, cancellationToken);

            // The repository write is pushed onto the thread pool, and the token is passed both to
            // the write and to Task.Run.
            await Task.Run(async () => await _itemRepository.UpdateAssetChecksumsAsync(AppInfo.GetDataAccessSettings(), assetIdsChecksums, cancellationToken), cancellationToken);

            // The combined value is built from the per-asset checksums alone, so it is computed
            // only after hashing has finished.
            var combinedChecksum = _hashingService.Combine(assetIdsChecksums.Values);
            await Task.Run(async () => await _itemRepository.UpdateStorageItemChecksumAsync(AppInfo.GetDataAccessSettings(), StorageModel.Id, ItemModel.Id, storageItem.NormalizedItemPath, combinedChecksum, cancellationToken), cancellationToken);

            // Returns new asset models rather than changing ItemModel; the indexer throws if the
            // hashing service returned no checksum for an asset.
            var assets = ItemModel.Assets.Select(assetModel => assetModel with { Checksum = assetIdsChecksums[assetModel.Id] }).ToList();

            // Only the entry matched above receives the combined checksum; every other storage
            // entry passes through unchanged.
            var storageItems = ItemModel.StorageItems.Select(sim => sim == storageItem ? sim with { Checksum = combinedChecksum } : sim).ToList();

            _logger.LogDebug("Hashing for {ItemIdentifier} hashed {AssetCount} asset(s)", ItemModel.Identifier, ItemModel.Assets.Count);

            return Result<HashingJobPayload, HashingJobFailure>.Success(new HashingJobPayload(assets, storageItems));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError("Exception: {Message}", exception.Message);
            throw;
        }
    }
}
