/*
 * Integer identifier for a storage; Default wraps zero.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record StorageId(int Value) : IIdValueObject
{
    public static StorageId Default => new(0);
}
