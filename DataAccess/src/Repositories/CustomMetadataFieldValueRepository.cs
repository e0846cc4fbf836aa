/*
 * Binds the shared metadata-field-value repository to the custom-value relationship. Each override
 * uses either Item.CustomMetadataFieldValues or its inverse,
 * MetadataFieldValue.ItemsWithCustomMetadataFieldValue.
 */
namespace DataAccess.Repositories;
using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataAccess.Entities;
using DataAccess.Interfaces;
using Microsoft.EntityFrameworkCore;
public class CustomMetadataFieldValueRepository(ICanopyContextFactory contextFactory)
    : MetadataFieldValueRepository(contextFactory)
{
    protected override IQueryable<Item> IncludeItemMetadataFieldValues(DbSet<Item> items)
    {
        // Also eager-loads each value's MetadataField, so field details are available on the
        // loaded values without a separate query.
        return items.Include(itemEntity => itemEntity.CustomMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField);
    }
    protected override IQueryable<MetadataFieldValue> IncludeItemsForMetadataFieldValue(DbSet<MetadataFieldValue> metadataFieldValues)
    {
        return metadataFieldValues.Include(
            metadataFieldValueEntity => metadataFieldValueEntity.ItemsWithCustomMetadataFieldValue);
    }
    protected override ICollection<MetadataFieldValue> GetItemMetadataFieldValues(Item item)
    {
        return item.CustomMetadataFieldValues;
    }
    protected override ICollection<Item> GetItemsForMetadataFieldValue(MetadataFieldValue metadataFieldValue)
    {
        // Creates the collection on demand, so this method never returns null and callers can add
        // items to the result directly.
        if (metadataFieldValue.ItemsWithCustomMetadataFieldValue == null)
        {
            metadataFieldValue.ItemsWithCustomMetadataFieldValue = [];
        }
        return metadataFieldValue.ItemsWithCustomMetadataFieldValue;
    }
}
