/*
 * Converts storage entities to models and back. ToEntity leaves Id unset, so the result describes
 * a new storage.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class StorageMappingExtensions
{
    public static StorageModel ToModel(this Storage storageEntity) =>
        new(
            storageEntity.Id,
            storageEntity.Identifier,
            storageEntity.Name,
            storageEntity.Label);

    public static Storage ToEntity(this StorageModel storageModel) =>
        new()
        {
            Identifier = storageModel.Identifier,
            Name = storageModel.Name,
            Label = storageModel.Label
        };

    /// <summary>
    /// This helper has no null guard, so a null source makes Select throw.
    /// </summary>
    public static IEnumerable<StorageModel> ToModels(
        this IEnumerable<Storage> storageEntities) =>
            storageEntities.Select(
                storageEntity => storageEntity.ToModel());
}
