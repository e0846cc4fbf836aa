/*
 * Converts metadata field entities to models and back.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class MetadataFieldMappingExtensions
{
    public static MetadataFieldModel ToModel(
        this MetadataField metadataFieldEntity) =>
            new(metadataFieldEntity.Id,
                metadataFieldEntity.Name,
                metadataFieldEntity.Description);

    /// <summary>
    /// The entity is built without an Id, so it stands for a new field rather than an existing row.
    /// </summary>
    public static MetadataField ToEntity(
        this MetadataFieldModel metadataFieldModel) => 
            new()
            {
                Name = metadataFieldModel.Name,
                Description = metadataFieldModel.Description
            };

    /// <summary>
    /// A null source yields an empty sequence, and mapping is deferred until the result is
    /// enumerated.
    /// </summary>
    public static IEnumerable<MetadataFieldModel> ToModels(
        this IEnumerable<MetadataField>? metadataFieldEntities) =>
            metadataFieldEntities?.Select(
                metadataFieldEntity => metadataFieldEntity.ToModel()) 
                    ?? [];
}
