/*
 * Persistence entities for named collections of items, linked to items through a join entity.
 */
using Domain.Models;
using System.Collections.Generic;

namespace DataAccess.Entities;

public class Collection
{
    public CollectionId Id { get; set; }
    public required string Name { get; set; }
    public virtual ICollection<CollectionItem> CollectionItems { get; set; }
}

/// <summary>
/// Join entity that carries both foreign keys and both navigations for one collection-to-item link.
/// </summary>
public class CollectionItem
{
    public CollectionId CollectionId { get; set; }
    public ItemId ItemId { get; set; }

    public Collection Collection { get; set; }
    public Item Item { get; set; }
}
