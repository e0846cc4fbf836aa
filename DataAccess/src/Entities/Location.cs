/*
 * Persistence entity tying a normalized path to a storage, both by id and by navigation.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class Location
{
    public LocationId Id { get; set; }
    public StorageId StorageId { get; set; }
    public required NormalizedPath LocationPath { get; set; }

    public Storage Storage { get; set; }
}
