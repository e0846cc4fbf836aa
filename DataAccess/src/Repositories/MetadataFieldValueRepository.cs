/*
 * Reads, adds or updates, and removes the metadata field values linked to a single item, opening a
 * new context from the given settings on every call. Subclasses supply how an item is loaded with
 * its values and how that value collection is reached, so the same logic serves each item-to-value
 * relationship they define. The write methods load the item tracked, change its value collection
 * in memory inside a transaction, save and commit at the end, and on any exception roll back and
 * rethrow. Values are matched to fields by field name, and existing field and value rows are
 * reused rather than duplicated.
 */
using DataAccess.Entities;
using DataAccess.Interfaces;
using DataAccess.Mappings;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace DataAccess.Repositories;

public abstract class MetadataFieldValueRepository : IMetadataFieldValueRepository
{
    private readonly ICanopyContextFactory _contextFactory;

    /// <summary>
    /// The query returned here should also load each value's MetadataField, because both write
    /// methods read MetadataField.Name from the loaded collection.
    /// </summary>
    protected abstract IQueryable<Item> IncludeItemMetadataFieldValues(DbSet<Item> items);
    protected abstract IQueryable<MetadataFieldValue> IncludeItemsForMetadataFieldValue(
        DbSet<MetadataFieldValue> metadataFieldValues);
    /// <summary>
    /// Must return the item's own tracked collection, since the Add and Remove calls made on it are
    /// what get saved.
    /// </summary>
    protected abstract ICollection<MetadataFieldValue> GetItemMetadataFieldValues(Item item);
    protected abstract ICollection<Item> GetItemsForMetadataFieldValue(MetadataFieldValue metadataFieldValue);

    protected MetadataFieldValueRepository(ICanopyContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Loads the item without tracking and copies its values into models; a missing item throws
    /// ArgumentException, and SingleOrDefaultAsync throws if more than one item matches the Id.
    /// </summary>
    public async Task<IReadOnlyCollection<MetadataFieldValueModel>> GetMetadataFieldValuesAsync(
        DataAccessSettings dataAccessSettings,
        ItemId itemId,
        CancellationToken cancellationToken = default)
    {
        using var context = _contextFactory.Create(dataAccessSettings);
        var item = await IncludeItemMetadataFieldValues(context.Items)
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == itemId, cancellationToken) 
            ?? throw new ArgumentException($"Item with ID {itemId} not found");

        // Copying into a new list keeps callers from reaching the entity collection through the
        // read-only wrapper.
        var metadataFieldValues = new List<MetadataFieldValueModel>();
        metadataFieldValues.AddRange(GetItemMetadataFieldValues(item)
            .Select(value => value.ToModel()));

        return metadataFieldValues.AsReadOnly();
    }

    /// <summary>
    /// Returns a model for each input value that was kept or written, leaving out skipped ones;
    /// empty input returns an empty array before any context is created.
    /// </summary>
    public async Task<IEnumerable<MetadataFieldValueModel>> AddOrUpdateMetadataFieldValuesAsync(
        DataAccessSettings dataAccessSettings,
        ItemId itemId,
        IEnumerable<MetadataFieldValueModel> metadataFieldValueModels,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!metadataFieldValueModels.Any()) return Array.Empty<MetadataFieldValueModel>();

        using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // Loaded with tracking, unlike the read method, so changes to its value collection are
            // saved at the end.
            var item = await IncludeItemMetadataFieldValues(context.Items)
                .FirstOrDefaultAsync(ie => ie.Id == itemId, cancellationToken)
                ?? throw new ArgumentException($"Item with ID {itemId} not found");
            var updatedMetadataFieldValues = new List<MetadataFieldValueModel>();

            foreach (var metadataFieldValueModel in metadataFieldValueModels)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A null field throws inside the try, so anything saved earlier in this call is
                // rolled back.
                var metadataFieldModel = metadataFieldValueModel.MetadataField 
                    ?? throw new ArgumentException("MetadataField cannot be null", nameof(metadataFieldValueModels));

                var existingMetadataFieldValueEntity = GetItemMetadataFieldValues(item)
                    .FirstOrDefault(metadataFieldValueEntity =>
                        metadataFieldValueEntity.MetadataField.Name == metadataFieldModel.Name);

                if (ShouldSkip(metadataFieldValueModel)) continue;
                
                if (existingMetadataFieldValueEntity != null)
                {
                    // An unchanged value is returned as it is with no writes; for example, an
                    // existing Color=Red with input Color=Red is kept, while input Color=Blue
                    // removes Red from the item and goes on to link Blue.
                    if (existingMetadataFieldValueEntity.Value == metadataFieldValueModel.Value)
                    {
                        updatedMetadataFieldValues.Add(existingMetadataFieldValueEntity.ToModel());
                        continue;
                    }
                    // Removing the old value first leaves the item with a single value per field
                    // name.
                    GetItemMetadataFieldValues(item)
                        .Remove(existingMetadataFieldValueEntity);
                }

                var metadataFieldEntity = await context.MetadataFields
                    .FirstOrDefaultAsync(mfe => mfe.Name == metadataFieldModel.Name, cancellationToken);

                if (metadataFieldEntity == null)
                {
                    metadataFieldEntity = metadataFieldModel.ToEntity();
                    await context.MetadataFields.AddAsync(metadataFieldEntity, cancellationToken);
                    // Saved at once so the new field has its stored Id before the query below
                    // compares against it; it is still inside the transaction, so a later failure
                    // undoes it.
                    await context.SaveChangesAsync(cancellationToken);
                }

                // Reuses an existing row with the same field and value, so two items with
                // Color=Red both link to one shared value row.
                var metadataFieldValueEntity = await context.MetadataFieldValues
                    .FirstOrDefaultAsync(mfve =>
                        mfve.MetadataField.Id == metadataFieldEntity.Id
                        && mfve.Value == metadataFieldValueModel.Value,
                        cancellationToken);

                if (metadataFieldValueEntity == null)
                {
                    metadataFieldValueEntity = new MetadataFieldValue
                    {
                        Value = metadataFieldValueModel.Value,
                        MetadataField = metadataFieldEntity
                    };
                    // Only queued here; it is inserted by the final save.
                    context.MetadataFieldValues.Add(metadataFieldValueEntity);
                }

                var metadataFieldValuesForItemEntity = GetItemMetadataFieldValues(item);

                // Guards against linking the same value entity to the item twice.
                if (!metadataFieldValuesForItemEntity.Contains(metadataFieldValueEntity))
                {
                    metadataFieldValuesForItemEntity.Add(metadataFieldValueEntity);
                }

                updatedMetadataFieldValues.Add(metadataFieldValueEntity.ToModel());
            }

            // One save writes every removal, new value and new link together before the commit.
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return updatedMetadataFieldValues;
        }
        catch (Exception)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Removes the item's value for each given field name; names with no matching value are
    /// ignored, and empty input returns before opening a context.
    /// </summary>
    public async Task DeleteMetadataFieldValuesForMetadataFieldsAsync(
   DataAccessSettings dataAccessSettings,
   ItemId itemId,
        IEnumerable<MetadataFieldModel> metadataFieldModels,
   CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!metadataFieldModels.Any()) return;

        using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken);

        try
        {
            var item = await IncludeItemMetadataFieldValues(context.Items)
                .FirstOrDefaultAsync(ie => ie.Id == itemId, cancellationToken)
                ?? throw new ArgumentException($"Item with ID {itemId} not found");

            foreach (var metadataFieldModel in metadataFieldModels)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var existingMetadataFieldValueEntity = GetItemMetadataFieldValues(item)
                    .FirstOrDefault(metadataFieldValueEntity =>
                        metadataFieldValueEntity.MetadataField.Name == metadataFieldModel.Name);

                if (existingMetadataFieldValueEntity != null)
                {
                    // Only the first value matching the name is removed.
                    GetItemMetadataFieldValues(item)
                        .Remove(existingMetadataFieldValueEntity);
                }
            }

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Hook for subclasses: returning true leaves that value unchanged on the item and out of the
    /// returned results.
    /// </summary>
    protected virtual bool ShouldSkip(MetadataFieldValueModel metadataFieldValueModel) => false;
}
