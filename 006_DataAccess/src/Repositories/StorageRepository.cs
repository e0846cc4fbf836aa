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
            // only matches while the item rows still exist, so every statement using it must run
            // before the Items delete.
            IQueryable<Item> itemEntitiesToDelete = context.Items
                .Where(i => i.StorageId == storageId);

            // Referenced ids are read before their join rows are deleted, since afterwards nothing
            // links them to this storage's items. Distinct keeps an id shared by several of these
            // items from being listed twice.
            List<AssetId> assetIds = await context.ItemAssets
                .Where(ia => itemEntitiesToDelete.Any(i => i.Id == ia.ItemId))
                .Select(ia => ia.AssetId)
                .Distinct()
                .ToListAsync(cancellationToken);

            // ExecuteDeleteAsync runs straight against the database, skipping the change tracker.
            // Its effect is still undone if the transaction rolls back.
            await context.ItemAssets
                .Where(ia => itemEntitiesToDelete.Any(i => i.Id == ia.ItemId))
                .ExecuteDeleteAsync(cancellationToken);

            List<MetadataFieldValueId> metadataFieldValueIds = await context.ItemMetadataFieldValues
                .Where(ifv => itemEntitiesToDelete.Any(i => i.Id == ifv.ItemId))
                .Select(ifv => ifv.MetadataFieldValueId)
                .Distinct()
                .ToListAsync(cancellationToken);

            await context.ItemMetadataFieldValues
                .Where(ifv => itemEntitiesToDelete.Any(i => i.Id == ifv.ItemId))
                .ExecuteDeleteAsync(cancellationToken);

            List<TagId> tagIds = await context.ItemTags
                .Where(it => itemEntitiesToDelete.Any(i => i.Id == it.ItemId))
                .Select(it => it.TagId)
                .Distinct()
                .ToListAsync(cancellationToken);

            await context.ItemTags
                .Where(it => itemEntitiesToDelete.Any(i => i.Id == it.ItemId))
                .ExecuteDeleteAsync(cancellationToken);

            // Items are removed only after all their join rows are gone, and the storage row goes
            // last, so no delete leaves rows pointing at a parent that is already gone.
            await context.Items
                .Where(i => i.StorageId == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            await context.Boxes
                .Where(b => b.StorageId == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            await context.StorageMetadataFieldSettings
                .Where(s => s.StorageId == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            await context.StorageXDisplayLayouts
                .Where(x => x.StorageId == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            await context.Storages
                .Where(l => l.Id == storageId)
                .ExecuteDeleteAsync(cancellationToken);

            // These checks run after the join rows are deleted, so any reference still found
            // belongs to an item outside this storage. Chunking keeps each IN list within the
            // SQLite parameter limit.
            foreach (AssetId[] chunk in assetIds.Distinct().Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                List<AssetId> assetChunk = [.. chunk];

                if (assetChunk.Count > 0)
                {
                    bool assetHasItemReferences = await context.ItemAssets.AnyAsync(x => assetChunk.Contains(x.AssetId), cancellationToken);

                    if (!assetHasItemReferences)
                    {
                        await context.Assets.Where(a => assetChunk.Contains(a.Id)).ExecuteDeleteAsync(cancellationToken);
                    }
                }
            }

            foreach (MetadataFieldValueId[] chunk in metadataFieldValueIds.Distinct().Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                List<MetadataFieldValueId> metadataChunk = [.. chunk];

                if (metadataChunk.Count > 0)
                {
                    bool metadataFieldHasReferences = await context.ItemMetadataFieldValues.AnyAsync(x => metadataChunk.Contains(x.MetadataFieldValueId), cancellationToken);

                    if (!metadataFieldHasReferences)
                    {
                        await context.MetadataFieldValues.Where(mfv => metadataChunk.Contains(mfv.Id)).ExecuteDeleteAsync(cancellationToken);
                    }
                }
            }

            foreach (TagId[] chunk in tagIds.Distinct().Chunk(DataAccessConstants.MaxSqliteParameters))
            {
                List<TagId> tagChunk = [.. chunk];

                if (tagChunk.Count > 0)
                {
                    bool tagHasReferences = await context.ItemTags.AnyAsync(x => tagChunk.Contains(x.TagId), cancellationToken);

                    if (!tagHasReferences)
                    {
                        await context.Tags.Where(t => tagChunk.Contains(t.Id)).ExecuteDeleteAsync(cancellationToken);
                    }
                }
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
