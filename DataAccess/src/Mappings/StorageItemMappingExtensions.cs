/*
 * Converts storage item entities to models and back, and merges a set of models into an item's
 * existing storage items. UpdateEntities treats the pair of StorageId and normalized path as the
 * identity of a storage item within one item.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class StorageItemMappingExtensions
{
    /// <summary>
    /// The entity's Path fills the model's path argument, which ToEntity and UpdateEntities later
    /// read back as NormalizedItemPath.
    /// </summary>
    public static StorageItemModel ToModel(
        this StorageItem storageItemEntity) =>
            new(storageItemEntity.StorageId,
                storageItemEntity.ItemId,
                storageItemEntity.Path,
                storageItemEntity.CreationDate,
                storageItemEntity.ModificationDate,
                storageItemEntity.FileState,
                storageItemEntity.FileSize,
                storageItemEntity.Checksum);

    /// <summary>
    /// ItemId copies itemEntity.Id, which is still default for an item built by
    /// ItemMappingExtensions.ToEntity. In that case the Item navigation is set to the same entity
    /// as well.
    /// </summary>
    public static StorageItem ToEntity(
        this StorageItemModel storageItemModel,
        Item itemEntity) =>
            new()
            {
                StorageId = storageItemModel.StorageId,
                ItemId = itemEntity.Id,
                Path = storageItemModel.NormalizedItemPath,
                Item = itemEntity,
                CreationDate = storageItemModel.CreationDate,
                ModificationDate = storageItemModel.ModificationDate,
                FileState = storageItemModel.FileState,
                FileSize = storageItemModel.FileSize,
                Checksum = storageItemModel.Checksum
            };

    public static IEnumerable<StorageItemModel> ToModels(
        this IEnumerable<StorageItem>? storageItemEntities) =>
            storageItemEntities?.Select(
                storageItemEntity => storageItemEntity.ToModel())
                    ?? [];

    /// <summary>
    /// A null source yields an empty sequence. Because mapping is deferred, ToEntity runs once per
    /// model each time the result is enumerated.
    /// </summary>
    public static IEnumerable<StorageItem> ToEntities(
        this IEnumerable<StorageItemModel>? storageItemModels,
        Item itemEntity) =>
            storageItemModels?.Select(
                storageItemModel => storageItemModel.ToEntity(itemEntity))
                    ?? [];

    /// <summary>
    /// Merges models into itemEntity.StorageItems but never removes anything, so storage items
    /// absent from the models remain on the entity.
    /// </summary>
    public static void UpdateEntities(
        this IEnumerable<StorageItemModel>? storageItemModels,
        Item itemEntity)
    {
        // A null model set leaves the entity unchanged.
        if (storageItemModels == null)
            return;
                
        foreach (var storageItemModel in storageItemModels)
        {
            // itemEntity.StorageItems must be non-null. The search is linear, so n models against
            // m entries cost up to n×m comparisons. For example, a model for storage 3 and path
            // "a/b" updates an existing (3, "a/b") entry, while one for (3, "a/c") adds a new
            // entry.
            var storageItemEntity = itemEntity.StorageItems.FirstOrDefault(
                storageItemEntity => storageItemEntity.StorageId == storageItemModel.StorageId &&
                                     storageItemEntity.Path == storageItemModel.NormalizedItemPath);

            if (storageItemEntity == null)
            {
                storageItemEntity = storageItemModel.ToEntity(itemEntity);
                // Entries added here are visible to later searches in the same loop. A (storage,
                // path) pair that appears twice in the models is therefore added once and then
                // updated by its second occurrence.
                itemEntity.StorageItems.Add(storageItemEntity);
            }
            else
            {
                // StorageId, Path and ItemId form the match key and are left as they are; only the
                // file details are refreshed.
                storageItemEntity.CreationDate = storageItemModel.CreationDate;
                storageItemEntity.ModificationDate = storageItemModel.ModificationDate;
                storageItemEntity.FileState = storageItemModel.FileState;
                storageItemEntity.FileSize = storageItemModel.FileSize;
                storageItemEntity.Checksum = storageItemModel.Checksum;
            }
        }
    }
}
