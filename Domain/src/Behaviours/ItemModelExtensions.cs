/*
 * Extension methods that reconcile stored items with newly discovered ones. Two items count as the
 * same when GetAssetIdentityCollectionHash gives equal values for their assets.
 * GetAddOrUpdateItemsFrom picks discovered items to insert, or existing items to extend with new
 * storage locations. GetFileStateUpdatesFrom marks existing locations under a scanned folder OK or
 * MISSING, and MergeByAssetIdentity folds same-asset items into one. Results are new records made
 * with with-expressions, and the input records are left as they were.
 */
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;
using Domain.Types;

namespace Domain.Behaviours;

public static class ItemModelExtensions
{
    /// <summary>
    /// Turns each item's assets into (FileName, FileSize) identities in their original order, then
    /// keeps only the first list for each hash value. Two items holding the same files therefore
    /// yield one entry.
    /// </summary>
    public static IReadOnlyCollection<IReadOnlyList<AssetIdentity>> GetDistinctAssetIdentities(
        this IEnumerable<ItemModel> itemModels
    )
    {
        List<IReadOnlyList<AssetIdentity>> distinctAssetIdentities = [.. itemModels
            .Select(itemModel =>
            {
                List<AssetIdentity> assetIdentities = [.. itemModel.Assets
                    .Select(assetModel => new AssetIdentity(
                        assetModel.FileName,
                        assetModel.FileSize
                    ))];
                return assetIdentities;
            })
            .DistinctBy(assetIdentities => assetIdentities.GetAssetIdentityCollectionHash())];
        return distinctAssetIdentities;
    }

    /// <summary>
    /// Groups items by asset identity hash and returns one item per group, in order of first
    /// appearance. That item is the group's first item, carrying the StorageItems of every item in
    /// the group. For example, items A (storage item s1) and B (s2) with equal hashes become A with
    /// [s1, s2]; repeated storage items are kept.
    /// </summary>
    public static IReadOnlyCollection<ItemModel> MergeByAssetIdentity(
        this IEnumerable<ItemModel> itemModels
    )
    {
        List<ItemModel> mergedItemModels = [.. itemModels
            .GroupBy(itemModel => itemModel.Assets.GetAssetIdentityCollectionHash())
            .Select(group =>
            {
                List<StorageItemModel> mergedStorageItemModels = [];
                mergedStorageItemModels.AddRange(group
                    .SelectMany(itemModel => itemModel.StorageItems));
                // The with-expression makes a copy, so the input item's StorageItems is left
                // untouched.
                return group.First() with { StorageItems = mergedStorageItemModels };
            })];
        return mergedItemModels;
    }

    public static IReadOnlyCollection<ItemModel> GetAddOrUpdateItemsFrom
    (
        this IEnumerable<ItemModel> itemModels,
        IEnumerable<ItemModel> discoveredItemModels,
        StorageId storageId
    )
    {
        // GroupBy before ToDictionary keeps only the first existing item per hash, so a repeated
        // hash among existing items cannot make ToDictionary throw on a duplicate key.
        Dictionary<string, ItemModel> existingItemsByAssetIdentityHash = itemModels
            .GroupBy(itemModel => itemModel.Assets.GetAssetIdentityCollectionHash())
            .ToDictionary(group => group.Key, group => group.First());

        List<ItemModel> itemModelsToAddOrUpdate = [];
        foreach (ItemModel discoveredItemModel in discoveredItemModels)
        {
            string discoveredAssetIdentityHash = discoveredItemModel.Assets
                .GetAssetIdentityCollectionHash();
            if (!existingItemsByAssetIdentityHash.TryGetValue(
                discoveredAssetIdentityHash,
                out ItemModel? existingItemModel
            ))
            {
                // No existing item shares these assets, so the discovered item itself is returned
                // for insertion.
                itemModelsToAddOrUpdate.Add(discoveredItemModel);
                continue;
            }

            IReadOnlySet<NormalizedPath> existingStorageItemNormalizedItemPaths = existingItemModel.StorageItems
                .GetNormalizedItemPaths(storageId);
            // Takes only locations on the given storage whose path the existing item lacks there.
            // Each one is re-pointed at the existing item's Id, so it attaches to that item rather
            // than to the discovered one.
            List<StorageItemModel> storageItemModelsToMerge = [.. discoveredItemModel.StorageItems
                .Where(storageItemModel =>
                        storageItemModel.StorageId == storageId &&
                        !existingStorageItemNormalizedItemPaths
                            .Contains(storageItemModel.NormalizedItemPath)
                )
                .Select(storageItemModel => storageItemModel with
                {
                    ItemId = existingItemModel.Id
                })];

            // A match that brings no new locations produces no entry, so the result holds only
            // items that need writing.
            if (storageItemModelsToMerge.Count > 0)
            {
                itemModelsToAddOrUpdate.Add(existingItemModel with
                {
                    StorageItems = [..existingItemModel.StorageItems, ..storageItemModelsToMerge]
                });
            }
        }
        return itemModelsToAddOrUpdate;
    }

    /// <summary>
    /// For each existing item that has an asset, sets each of its storage items on storageId inside
    /// parentNormalizedPath to OK or MISSING. The state is OK when a discovered item gives the same
    /// asset path, and MISSING otherwise. Storage items elsewhere keep their state, and only items
    /// with a changed state are returned.
    /// </summary>
    public static IReadOnlyCollection<ItemModel> GetFileStateUpdatesFrom
    (
        this IEnumerable<ItemModel> itemModels,
        IEnumerable<ItemModel> discoveredItemModels,
        StorageId storageId,
        NormalizedPath parentNormalizedPath
    )
    {
        // Asset paths seen inside the scanned folder, each built as the storage item path plus the
        // first asset's file name. The keys use the same Append call as the check below, so the
        // same location and file give equal values on both sides.
        HashSet<NormalizedPath> discoveredInParentNormalizedPaths = [.. discoveredItemModels
            .SelectMany(itemModel => itemModel.StorageItems
                .Where(storageItemModel =>
                    storageItemModel.StorageId == storageId &&
                    storageItemModel.NormalizedItemPath
                        .IsSameOrDescendantOf(parentNormalizedPath)
                )
                .Select(storageItemModel => itemModel.Assets.TryFindFirst()
                    .Map(assetModel => storageItemModel.NormalizedItemPath.Append(assetModel.FileName))
                )
                .Choose()
            )
        ];

        List<ItemModel> itemModelsToUpdate = [];
        foreach (ItemModel itemModel in itemModels)
        {
            // An item without any asset has no path to check, so its states are never changed
            // here.
            if (itemModel.Assets.TryFindFirst() is not Some<AssetModel>(
                AssetModel assetModel
            ))
            {
                continue;
            }

            List<StorageItemModel> updatedStorageItems = [.. itemModel.StorageItems];
            bool changed = false;
            for (int index = 0; index < updatedStorageItems.Count; index++)
            {
                StorageItemModel storageItemModel = updatedStorageItems[index];
                if (storageItemModel.StorageId != storageId ||
                    !storageItemModel.NormalizedItemPath.IsSameOrDescendantOf(
                        parentNormalizedPath
                    ))
                {
                    continue;
                }

                NormalizedPath assetNormalizedPath = storageItemModel.NormalizedItemPath
                    .Append(assetModel.FileName);
                // Example: with parent 'photos', storage item 'photos/2020' and asset 'a.jpg', the
                // state is OK if a discovered item on this storage produced the same path, else
                // MISSING.
                FileState newFileState = discoveredInParentNormalizedPaths
                    .Contains(assetNormalizedPath)
                    ? FileState.OK
                    : FileState.MISSING;
                if (newFileState != storageItemModel.FileState)
                {
                    updatedStorageItems[index] = storageItemModel with { FileState = newFileState };
                    changed = true;
                }
            }

            if (changed)
            {
                itemModelsToUpdate.Add(itemModel with { StorageItems = updatedStorageItems });
            }
        }
        return itemModelsToUpdate;
    }

    /// <summary>
    /// Builds the full path of the item's first asset on storageId: the storage root joined with
    /// the first matching storage item's path, then the asset file name. The result is empty when
    /// the item has no storage item there or no asset.
    /// </summary>
    public static Option<PlatformPath> TryCreatePlatformPath(
        this ItemModel itemModel,
        StorageId storageId,
        StorageRoot storageRoot
    )
    {
        return itemModel.StorageItems
            .TryFindFirst(storageId)
            .Map(storageItemModel => storageItemModel.CreatePlatformPath(storageRoot))
            .MapOptional(platformPath => itemModel.Assets.TryFindFirst()
                .Map(assetModel => platformPath.Append(assetModel.FileName))
            );
    }
}
