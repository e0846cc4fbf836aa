/*
 * A search term that pairs a metadata field name with a field value.
 */
namespace UI.Models.Toolbar;

public record SearchPill(string MetadataFieldName, string MetadataFieldValue);
