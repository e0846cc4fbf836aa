/*
 * Maps metadata field value entities to models, nesting the field's model. Only the
 * entity-to-model direction is provided.
 */
using DataAccess.Entities;
using Domain.Models;

namespace DataAccess.Mappings;

public static class MetadataFieldValueMappingExtensions
{
    /// <summary>
    /// The MetadataField navigation must be loaded, because its ToModel reads
    /// metadataFieldEntity.Id and a null navigation throws.
    /// </summary>
    public static MetadataFieldValueModel ToModel(
        this MetadataFieldValue metadataFieldValueEntity) =>
            new(metadataFieldValueEntity.Id,
                metadataFieldValueEntity.MetadataField.ToModel(),
                metadataFieldValueEntity.Value);

    public static IEnumerable<MetadataFieldValueModel> ToModels(
        this IEnumerable<MetadataFieldValue>? metadataFieldValueEntities) =>
            metadataFieldValueEntities?.Select(
                    metadataFieldValueEntity => metadataFieldValueEntity.ToModel())
                        ?? [];
}
