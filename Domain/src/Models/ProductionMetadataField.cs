/*
 * Production metadata field definition whose name, description and abbreviation pass to its base
 * record.
 */
using System.Diagnostics.CodeAnalysis;

namespace Domain.Models
{
    public record ProductionMetadataField(string Name, string Description, string Abbreviation)
        : MetadataFieldDefinition(Name, Description, Abbreviation);
}
