/*
 * Persistence entity for a named metadata field with an optional description.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class MetadataField
{
    public MetadataFieldId Id { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
}
