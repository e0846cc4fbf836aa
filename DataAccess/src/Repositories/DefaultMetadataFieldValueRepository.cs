using System.Collections.Generic;
using System.Linq;
using DataAccess.Context;
using DataAccess.Entities;
using DataAccess.Interfaces;
using Domain.Models;
using Microsoft.EntityFrameworkCore;
namespace DataAccess.Repositories;
/// <summary>
/// Binds the shared metadata-value repository logic to the default-value relationship between items
/// and metadata field values.
/// </summary>
public class DefaultMetadataFieldValueRepository(ICanopyContextFactory contextFactory)
    : MetadataFieldValueRepository(contextFactory)
{
    protected override IQueryable<Item> IncludeItemMetadataFieldValues(DbSet<Item> items)
    {
        return items.Include(ie => ie.DefaultMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField);
    }
    protected override IQueryable<MetadataFieldValue> IncludeItemsForMetadataFieldValue(DbSet<MetadataFieldValue> metadataFieldValues)
    {
        return metadataFieldValues.Include(
            metadataFieldValueEntity => metadataFieldValueEntity.ItemsWithDefaultMetadataFieldValue);
    }
    protected override ICollection<MetadataFieldValue> GetItemMetadataFieldValues(Item item)
    {
        return item.DefaultMetadataFieldValues;
    }
    /// <summary>
    /// The navigation may be null when it was not loaded or the entity is new, so an empty
    /// collection is assigned and returned so callers can add to it.
    /// </summary>
    protected override ICollection<Item> GetItemsForMetadataFieldValue(MetadataFieldValue metadataFieldValue)
    {
        if (metadataFieldValue.ItemsWithDefaultMetadataFieldValue == null)
        {
            metadataFieldValue.ItemsWithDefaultMetadataFieldValue = [];
        }
        return metadataFieldValue.ItemsWithDefaultMetadataFieldValue;
    }
    /// <summary>
    /// Null and empty strings are both skipped, so clearing a default value never stores a row for
    /// it.
    /// </summary>
    protected override bool ShouldSkip(MetadataFieldValueModel metadataFieldValueModel)
    {
        // Skip empty default values as they are not needed to be saved to the database, the default value is simply to pre-populate an item's metadata field value if there wasn't a value already
        return string.IsNullOrEmpty(metadataFieldValueModel.Value);
    }
}
