/*
 * Metadata field definition adding a normalized key; the other values go to the base.
 */
namespace Domain.Models;

public record HermesMetadataField(
    string Name,
    string Description,
    string NormalizedKey,
    string Abbreviation) : MetadataFieldDefinition(Name, Description, Abbreviation);
