/*
 * A location id value object whose default is 0, and a location pairing a storage id with a
 * normalized path.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record LocationId(int Value) : IIdValueObject
{
    public static LocationId Default => new(0);
}

public record LocationModel(LocationId Id, StorageId StorageId, NormalizedPath LocationPath);
