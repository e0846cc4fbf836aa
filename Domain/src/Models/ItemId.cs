/*
 * Integer-backed item identifier; Default builds a fresh instance with value zero, equal to any
 * other zero identifier.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record ItemId(int Value) : IIdValueObject
{
    public static ItemId Default => new(0);
}
