/*
 * Integer identifier for a metadata field value; Default wraps zero.
 */
using Domain.Interfaces.Models;
namespace Domain.Models;

public record MetadataFieldValueId(int Value) : IIdValueObject
{
    public static MetadataFieldValueId Default => new(0);
}
