/*
 * Links a tag to an item by both ids, carrying the tag type and full tag.
 */
using Domain.Types;

namespace Domain.Models;

public record ItemTagModel(TagId TagId, ItemId ItemId, TagType Type, TagModel Tag);
