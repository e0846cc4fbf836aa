/*
 * Integer identifier for a metadata field; Default wraps zero.
 */
using Domain.Interfaces.Models;
namespace Domain.Models;

public record MetadataFieldId(int Value) : IIdValueObject
{
    public static MetadataFieldId Default => new(0);
}
