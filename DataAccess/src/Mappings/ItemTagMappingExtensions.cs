/*
 * Maps item-tag join entities to models, nesting the tag's own model.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class ItemTagMappingExtensions
{
    public static ItemTagModel ToModel(
        this ItemTag itemTagEntity)
    {
        var tagId = itemTagEntity.TagId;
        var itemId = itemTagEntity.ItemId;
        var type = itemTagEntity.Type;
        // The Tag navigation must be loaded, because TagMappingExtensions.ToModel reads
        // tagEntity.Id and a null Tag throws here.
        var value = itemTagEntity.Tag.ToModel();

        return new ItemTagModel(
            tagId,
            itemId,
            type,
            value);
    }

    public static IEnumerable<ItemTagModel> ToModels(
        this IEnumerable<ItemTag>? itemTagEntities)
    {
        // A null source maps to an empty sequence.
        return itemTagEntities?.Select(
            itemTagEntity => itemTagEntity.ToModel())
                ?? [];
    }
}
