/*
 * Metadata field record pairing an identifier with a name and description.
 */
namespace Domain.Models;

public record MetadataFieldModel(MetadataFieldId Id, string Name, string Description);
