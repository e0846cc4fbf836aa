/*
 * Pairs a value string with the whole metadata field it belongs to.
 */
namespace Domain.Models;

public record MetadataFieldValueModel(MetadataFieldValueId Id, MetadataFieldModel MetadataField, string Value)
{
    /// <summary>
    /// Both the value and its field start with zero Default identifiers.
    /// </summary>
    public static MetadataFieldValueModel New(string name, string description, string value) =>
        new(MetadataFieldValueId.Default, new MetadataFieldModel(MetadataFieldId.Default, name, description), value);
}
