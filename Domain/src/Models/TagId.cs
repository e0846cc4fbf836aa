/*
 * Integer tag id; Default builds a new TagId holding 0 each call.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record TagId(int Value) : IIdValueObject
{
    public static TagId Default => new(0);
}
