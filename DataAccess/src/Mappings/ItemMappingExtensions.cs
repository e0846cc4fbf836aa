/*
 * Converts item entities to domain models and back, and copies model changes onto an existing
 * entity. ToModel maps every navigation collection through the other mapping classes, and their
 * ToModels return empty for null, so navigations that weren't loaded come out as empty
 * collections. ToEntity builds a fresh entity without an Id, while UpdateEntity changes an
 * existing one in place.
 */
using DataAccess.Entities;
using Domain.Behaviours;
using Domain.Models;
using Domain.Types;

namespace DataAccess.Mappings;

public static class ItemMappingExtensions
{
    public static ItemModel ToModel(this Item itemEntity)
    {
        var id = itemEntity.Id;
        var identifier = itemEntity.Identifier;
        var name = itemEntity.Name;
        var type = itemEntity.Type;
        // A null thumbnail index or scrub count becomes 0 in the model.
        var posterThumbnailIndex = itemEntity.PosterThumbnailIndex ?? 0;
        var scrubCount = itemEntity.ScrubCount ?? 0;
        // The collection-expression spread enumerates each mapped sequence right away, so the
        // model holds materialized collections rather than deferred Select queries over the
        // entity's navigations.
        IReadOnlyCollection<StorageItemModel> storageItems =
            [.. itemEntity.StorageItems.ToModels()];
        IReadOnlyCollection<MetadataFieldValueModel> customMetadataFieldValueModels =
            [.. itemEntity.CustomMetadataFieldValues.ToModels()];
        IReadOnlyCollection<MetadataFieldValueModel> defaultMetadataFieldValueModels =
            [.. itemEntity.DefaultMetadataFieldValues.ToModels()];
        IReadOnlyCollection<AssetModel> assetModels =
            [.. itemEntity.Assets.ToModels()];
        IReadOnlyCollection<ItemTagModel> itemTagModels =
            [.. itemEntity.ItemTags.ToModels()];

        return new ItemModel(
            id,
            identifier,
            name,
            (ItemType)type,
            posterThumbnailIndex,
            scrubCount,
            storageItems,
            customMetadataFieldValueModels,
            defaultMetadataFieldValueModels,
            assetModels,
            itemTagModels,
            (ProcessedItemJobs)itemEntity.ProcessedJobs,
            (ProcessedItemJobs)itemEntity.FailedJobs,
            itemEntity.IsHidden);
    }

    /// <summary>
    /// Builds a new entity with no Id set, so it describes a row to insert. The identity hash is
    /// computed from the model's assets.
    /// </summary>
    public static Item ToEntity(this ItemModel itemModel)
    {
        var itemEntity = new Item
        {
            Identifier = itemModel.Identifier,
            Name = itemModel.Name,
            Type = (int)itemModel.Type,
            PosterThumbnailIndex = itemModel.PosterThumbnailIndex,
            ScrubCount = itemModel.ScrubCount,
            ProcessedJobs = (int)itemModel.ProcessedJobs,
            FailedJobs = (int)itemModel.FailedJobs,
            IsHidden = itemModel.IsHidden,
            AssetIdentityCollectionHash = itemModel.Assets.GetAssetIdentityCollectionHash()
        };

        // A null or an empty collection both make this test false, and in either case StorageItems
        // and Assets are left unassigned (null) rather than set to empty.
        if (itemModel.StorageItems?.Count > 0)
        {
            // Each StorageItem receives this new entity as its Item navigation and itemEntity.Id
            // as ItemId, which is still default at this point.
            itemEntity.StorageItems =
                [.. itemModel.StorageItems.ToEntities(itemEntity)];
        }

        if (itemModel.Assets?.Count > 0)
        {
            itemEntity.Assets =
                [.. itemModel.Assets.ToEntities()];
        }

        return itemEntity;
    }

    /// <summary>
    /// Copies scalar fields onto an existing entity. Identifier, IsHidden and
    /// AssetIdentityCollectionHash are not written, and assets, tags and metadata values are not
    /// synchronized.
    /// </summary>
    public static void UpdateEntity(
        this ItemModel itemModel,
        Item itemEntity)
    {
        itemEntity.Name = itemModel.Name;
        itemEntity.Type = (int)itemModel.Type;
        itemEntity.PosterThumbnailIndex = itemModel.PosterThumbnailIndex;
        itemEntity.ScrubCount = itemModel.ScrubCount;
        itemEntity.ProcessedJobs = (int)itemModel.ProcessedJobs;
        itemEntity.FailedJobs = (int)itemModel.FailedJobs;

        // Storage items are merged by StorageId and path: matches are updated, new ones are added,
        // and entries missing from the model stay. itemEntity.StorageItems must be non-null
        // whenever the model has storage items.
        itemModel.StorageItems.UpdateEntities(itemEntity);
    }

    /// <summary>
    /// A null source yields an empty sequence. The Select is deferred, so each item is mapped only
    /// when the result is enumerated.
    /// </summary>
    public static IEnumerable<ItemModel> ToModels(this IEnumerable<Item>? itemEntities)
    { 
        return itemEntities?.Select(itemEntity => itemEntity.ToModel()) 
               ?? [];
    }
}
