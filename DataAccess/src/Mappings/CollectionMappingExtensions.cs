using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class CollectionMappingExtensions
{
    /// <summary>
    /// CollectionItems must be loaded with the collection; a null list gives no item ids.
    /// </summary>
    public static CollectionModel ToModel(this Collection collectionEntity) =>
        new(collectionEntity.Id,
            collectionEntity.Name,
            [.. collectionEntity.CollectionItems?.Select(collectionItem => collectionItem.ItemId) ?? []]);

    /// <summary>
    /// A null source yields an empty sequence.
    /// </summary>
    public static IEnumerable<CollectionModel> ToModels(
        this IEnumerable<Collection>? collectionEntities) =>
            collectionEntities?.Select(collectionEntity => collectionEntity.ToModel())
                ?? [];
}
