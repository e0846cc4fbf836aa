/*
 * Looks up which of a batch of discovered items already exist in the repository by their asset
 * identities. It combines those matches with the discovered items for the job's storage and writes
 * the combined set back in one add-or-update call. The job's inputs are captured at construction.
 * Its only output is a payload holding whatever the repository reports as added or updated. Both
 * repository calls read data access settings from AppInfo at the moment they run.
 */
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Jobs;

/// <summary>
/// Inserts the newly discovered items or updates the existing items that match.
/// </summary>
public class AddOrUpdateItemsJob : JobDefinition<AddOrUpdateItemsJobPayload, NoJobFailure>
{
    public readonly StorageRoot StorageRoot;
    public readonly StorageId StorageId;
    public readonly IReadOnlyCollection<ItemModel> DiscoveredItemModels;
    public readonly SettingsSnapshot SettingsSnapshot;

    private readonly IItemRepository _itemRepository;
    private readonly ILogger<AddOrUpdateItemsJob> _logger;


    public AddOrUpdateItemsJob(IItemRepository itemRepository, ILogger<AddOrUpdateItemsJob> logger,
        StorageRoot storageRoot, StorageId storageId, IEnumerable<ItemModel> discoveredItemModels, SettingsSnapshot settingsSnapshot,
        params JobIdentifier[] jobIdentifierDependencies) : base(jobIdentifierDependencies)
    {
        _itemRepository = itemRepository;
        _logger = logger;
        StorageRoot = storageRoot;
        StorageId = storageId;
        // The spread copies the incoming sequence into a new collection, so a lazy enumerable is
        // enumerated once here and later changes to the source do not reach ExecuteAsync.
        DiscoveredItemModels = [.. discoveredItemModels];
        SettingsSnapshot = settingsSnapshot;
    }

    public override async Task<Result<AddOrUpdateItemsJobPayload, NoJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The lookup is keyed by the asset identities taken from the discovered items, so only
        // database rows matching those identities come back.
        var existingItemModelsFoundInDatabase = await _itemRepository.GetItemsByAssetIdentityCollectionsAsync(
            AppInfo.GetDataAccessSettings(),
            DiscoveredItemModels.GetDistinctAssetIdentities(),
            cancellationToken);
        // What gets written is the collection returned here, built from the database matches, the
        // discovered items and StorageId, not DiscoveredItemModels as passed in.
        IReadOnlyCollection<ItemModel> itemModelsToAddOrUpdate = existingItemModelsFoundInDatabase.GetAddOrUpdateItemsFrom(DiscoveredItemModels, StorageId);

        IEnumerable<ItemModel> addedOrUpdatedItemModels = await _itemRepository.AddOrUpdateItemsAsync(
            AppInfo.GetDataAccessSettings(), itemModelsToAddOrUpdate, cancellationToken);
        // The logged count is the number of discovered items, which can differ from the number the
        // repository actually added or updated.
        _logger.LogDebug("Add or update items processed {ItemCount} item(s)", DiscoveredItemModels.Count);
        // The repository's returned sequence is copied into the payload, so consumers receive a
        // materialized collection.
        return Result<AddOrUpdateItemsJobPayload, NoJobFailure>.Success(new AddOrUpdateItemsJobPayload([.. addedOrUpdatedItemModels]));
    }
}

/// <summary>
/// Carries the inserted or updated item models produced by the add-or-update of
/// newly-discovered items.
/// </summary>
/// <param name="AddedOrUpdatedItemModels">Item models that were inserted or updated by the job.</param>
public sealed record AddOrUpdateItemsJobPayload(IReadOnlyCollection<ItemModel> AddedOrUpdatedItemModels) : IJobPayload;
