/*
 * Wraps an integer collection id; Default returns an id of zero.
 */
using Domain.Interfaces.Models;

namespace Domain.Models
{
   public record CollectionId(int Value) : IIdValueObject
   {
      public static CollectionId Default => new(0);
   }
}
