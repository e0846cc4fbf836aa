/*
 * Abstract base record giving each metadata field a name, description and abbreviation.
 */
namespace Domain.Models;

public abstract record MetadataFieldDefinition(string Name, string Description, string Abbreviation);
