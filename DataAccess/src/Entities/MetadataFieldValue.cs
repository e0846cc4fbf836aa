/*
 * Persistence entity holding an optional value for one metadata field, referenced from items
 * through two separate collections.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class MetadataFieldValue
{
    public MetadataFieldValueId Id { get; set; }
    public string? Value { get; set; }
    public MetadataField MetadataField { get; set; }
    public virtual ICollection<Item> ItemsWithCustomMetadataFieldValue { get; set; }
    public virtual ICollection<Item> ItemsWithDefaultMetadataFieldValue { get; set; }
}
