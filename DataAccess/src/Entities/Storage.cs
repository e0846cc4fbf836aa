/*
 * Persistence entity for a storage with an identifier, a required name, an optional label and its
 * stored items.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class Storage
{
    public StorageId Id { get; set; }
    public StorageIdentifier Identifier { get; set; }
    public required string Name { get; set; }
    public string? Label { get; set; }
    public ICollection<StorageItem> StorageItems { get; set; }
}
