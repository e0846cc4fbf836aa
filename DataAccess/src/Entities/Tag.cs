/*
 * Persistence entity for a tag value and the item links that use it.
 */
using Domain.Models;

namespace DataAccess.Entities;

public class Tag
{
    public TagId Id { get; set; }
    public required string Value { get; set; }
    public virtual ICollection<ItemTag> ItemTags { get; set; }
}
