/*
 * Immutable record naming a collection and listing its item identifiers; New starts one with the
 * default identifier and no items.
 */
using System;
using System.Collections.Generic;
using Domain.Types;

namespace Domain.Models;

public record CollectionModel(
    CollectionId Id,
    string Name,
    IReadOnlyCollection<ItemId> ItemIds)
{
    public static CollectionModel New(string name)
    {
        return new CollectionModel(CollectionId.Default, name, Array.Empty<ItemId>());
    }
}
