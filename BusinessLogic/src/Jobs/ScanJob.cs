/*
 * Scans one path of a storage through the hermes service and merges the discovered items by asset
 * identity. It reports their count as a metric, then compares them with every stored item of that
 * storage to get file-state updates, and persists any updates. The result returns the persisted
 * items together with all discovered items. Job dependency identifiers are handed to the
 * JobDefinition base.
 */
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;

namespace BusinessLogic.Jobs;

public class ScanJob(
    Interfaces.IHermesService hermesService,
    IItemRepository itemRepository,
    Interfaces.IPostHogService postHogService,
    ILogger<ScanJob> logger,
    StorageRoot storageRoot,
    StorageId storageId,
    PlatformPath platformPath,
    SettingsSnapshot settingsSnapshot,
    params JobIdentifier[] jobIdentifierDependencies
) : JobDefinition<ScanJobPayload, NoJobFailure>(jobIdentifierDependencies)
{
    public readonly StorageRoot StorageRoot = storageRoot;

    public readonly StorageId StorageId = storageId;

    public readonly PlatformPath PlatformPath = platformPath;

    public readonly SettingsSnapshot SettingsSnapshot = settingsSnapshot;

    public override async Task<Result<ScanJobPayload, NoJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        IReadOnlyCollection<ItemModel> discoveredItemModels = hermesService
            .ParseDirectory(StorageId, PlatformPath, cancellationToken)
            .MergeByAssetIdentity();

        // Cancellation is checked after parsing, so a cancelled scan sends no metric and does no
        // database work.
        cancellationToken.ThrowIfCancellationRequested();

        postHogService.IndexedFilesMetric(discoveredItemModels.Count);

        // Stored items are loaded for the whole storage. GetFileStateUpdatesFrom receives them
        // with the discovered set and the scanned path, normalized against StorageRoot.
        IReadOnlyCollection<ItemModel> itemsWithUpdatedFileState = (await itemRepository.GetItemsAsync(AppInfo.GetDataAccessSettings(), [StorageId], cancellationToken))
            .GetFileStateUpdatesFrom(discoveredItemModels, StorageId, PlatformPath.ToNormalizedPath(StorageRoot));

        IEnumerable<ItemModel> storageWidePersistedItems = [];

        // When nothing changed, the write is skipped and the persisted list stays empty.
        if (itemsWithUpdatedFileState.Count != 0)
        {
            storageWidePersistedItems = await itemRepository.AddOrUpdateItemsAsync(AppInfo.GetDataAccessSettings(), itemsWithUpdatedFileState, cancellationToken);
        }

        // This count covers discovered items, not persisted ones.
        logger.LogDebug("Scan for {PlatformPath} found {ItemCount} item(s)", PlatformPath, discoveredItemModels.Count);

        List<ItemModel> itemsWithUpdatedFileStateInPath = [];
        itemsWithUpdatedFileStateInPath.AddRange(storageWidePersistedItems);

        ScanJobPayload payload = new(itemsWithUpdatedFileStateInPath, discoveredItemModels.ToArray());

        return Result<ScanJobPayload, NoJobFailure>.Success(payload);
    }
}

public sealed record ScanJobPayload(IReadOnlyCollection<ItemModel> ItemsWithUpdatedFileState, IReadOnlyCollection<ItemModel> DiscoveredItemModels)
    : IJobPayload;
