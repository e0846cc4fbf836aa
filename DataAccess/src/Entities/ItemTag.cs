/*
 * Join entity linking one tag to one item, recording the TagType under which the tag is applied.
 */
using Domain.Models;
using Domain.Types;

namespace DataAccess.Entities;

public class ItemTag
{
    public TagId TagId { get; set; }
    public ItemId ItemId { get; set; }
    public required TagType Type { get; set; }

    public Tag Tag { get; set; }
    public Item Item { get; set; }
}
