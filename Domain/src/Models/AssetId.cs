/*
 * Wraps an integer asset id; Default returns an id of zero.
 */
using Domain.Interfaces.Models;

namespace Domain.Models;

public record AssetId(int Value) : IIdValueObject
{
   public static AssetId Default => new(0);
}
