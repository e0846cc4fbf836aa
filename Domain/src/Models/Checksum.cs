/*
 * Wraps a checksum string; it converts implicitly to string and prints as Value.
 */
namespace Domain.Models
{
   public record Checksum(string Value)
   {
      public static implicit operator string(Checksum checksum) => checksum.Value;
      public override string ToString() => Value;
   }
}
