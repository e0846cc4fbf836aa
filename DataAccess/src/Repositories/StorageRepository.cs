using DataAccess.Context;
using DataAccess.Entities;
using DataAccess.Interfaces;
using DataAccess.Mappings;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace DataAccess.Repositories;

public class StorageRepository : IStorageRepository
{
    private readonly ICanopyContextFactory _contextFactory;

    public StorageRepository(ICanopyContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<StorageModel> AddStorageAsync(DataAccessSettings dataAccessSettings, StorageModel storageModel, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using CanopyContext context = _contextFactory.Create(dataAccessSettings);
        // The insert runs in an explicit transaction so a failure during save rolls back the same
        // way as in the delete.
        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            Storage storageEntity = storageModel.ToEntity();
            context.Storages.Add(storageEntity);
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // The entity is mapped back after SaveChangesAsync, so values the database generates,
            // such as the key, appear in the returned model.
            return storageEntity.ToModel();
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    public async Task<IEnumerable<StorageModel>> GetStoragesAsync(DataAccessSettings dataAccessSettings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using CanopyContext context = _contextFactory.Create(dataAccessSettings);
        List<Storage> storageEntities = await context.Storages.ToListAsync(cancellationToken);
        return storageEntities.ToModels();
    }

    public async Task<StorageModel?> GetStorageByIdentifierAsync(DataAccessSettings dataAccessSettings, StorageIdentifier storageIdentifier, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using CanopyContext context = _contextFactory.Create(dataAccessSettings);
        Storage? storageEntity = await context.Storages
            .FirstOrDefaultAsync(l => l.Identifier == storageIdentifier, cancellationToken);
        // Returns null when no storage has this identifier.
        return storageEntity?.ToModel();
    }

    /// <summary>
    /// Deletes the storage with everything that belongs to it in one transaction. Assets, field
    /// values and tags are removed only when no remaining item references them.
    /// </summary>
    public async Task DeleteStorageAsync(DataAccessSettings dataAccessSettings, StorageId storageId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using CanopyContext context = _contextFactory.Create(dataAccessSettings);

        await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // This stays an unexecuted query and is re-evaluated inside each statement below. It
            // matches the items recorded only on this storage, and only while their storage item
            // rows still exist, so every statement using it must run before those rows go.
            IQueryable<Item> itemEntitiesToDelete = context.Items
                .Where(i => i.StorageItems.Any() && i.StorageItems.All(si => si.StorageId == storageId));

            // Referenced ids are read before the items are deleted, since afterwards nothing
            // links them to this storage's items. Each id is listed once, even when several of
            // these items share it.
            List<AssetId> assetIds = await context.Assets
                .Where(a => a.Items.Any(i => itemEntitiesToDelete.Any(d => d.Id == i.Id)))
                .Select(a => a.Id)
                .ToListAsync(cancellationToken);

            List<MetadataFieldValueId> metadataFieldValueIds = await context.MetadataFieldValues
                .Where(mfv => mfv.ItemsWithCustomMetadataFieldValue.Any(i => itemEntitiesToDelete.Any(d => d.Id == i.Id))
                    || mfv.ItemsWithDefaultMetadataFieldValue.Any(i => itemEntitiesToDelete.Any(d => d.Id == i.Id)))
                .Select(mfv => mfv.Id)
                .ToListAsync(cancellationToken);

            List<TagId> tagIds = await context.ItemTags
                .Where(it => itemEntitiesToDelete.Any(i => i.Id == it.ItemId))
                .Select(it => it.TagId)
                .Distinct()
                .ToListAsync(cancellationToken);

            // ExecuteDeleteAsync runs straight against the database, skipping the change tracker.
            // Its effect is still undone if the transaction rolls back. The items' join rows
            // (assets, field values, tags, collections, storage items) go with them by cascade.
            await itemEntitiesToDelete.ExecuteDeleteAsync(cancellationToken);

            // Items also recorded on another storage stay; only their rows for this storage go.
            // The storage row goes last, taking its locations with it by cascade.
            await context.StorageItems
                .Where(si => si.StorageId == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            await context.Storages
                .Where(l => l.Id == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            // These checks run after the join rows are deleted, so any reference still found
            // belongs to an item outside this storage. Chunking keeps each IN list within the
            // SQLite parameter limit.
            foreach (AssetId[] chunk in assetIds.Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                await context.Assets
                    .Where(a => chunk.Contains(a.Id) && !a.Items.Any())
                    .ExecuteDeleteAsync(cancellationToken);
            }

            foreach (MetadataFieldValueId[] chunk in metadataFieldValueIds.Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                await context.MetadataFieldValues
                    .Where(mfv => chunk.Contains(mfv.Id) && !mfv.ItemsWithCustomMetadataFieldValue.Any() && !mfv.ItemsWithDefaultMetadataFieldValue.Any())
                    .ExecuteDeleteAsync(cancellationToken);
            }

            foreach (TagId[] chunk in tagIds.Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                await context.Tags
                    .Where(t => chunk.Contains(t.Id) && !t.ItemTags.Any())
                    .ExecuteDeleteAsync(cancellationToken);
            }

            // The cancellation token is also passed to rollback. If cancellation is what triggered
            // the failure, rollback may throw instead, and disposing the uncommitted transaction
            // still discards the changes.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
