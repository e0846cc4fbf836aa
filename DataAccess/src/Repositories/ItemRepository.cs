/*
 * Stores and loads items together with their assets, custom and default metadata field values,
 * tags and storage links. Every method opens its own context from the injected factory, using the
 * settings passed in, and disposes it before returning, so calls share no tracked state. Reads
 * load the full item graph without tracking and map it to models. Writes use one of three routes:
 * tracked entities saved inside an explicit transaction, set-based ExecuteUpdate statements, or
 * raw UPDATE statements on the integer job masks. ProcessedJobs and FailedJobs are bit masks, and
 * the job queries treat a bit set in either mask as handled.
 */
using Domain.Behaviours;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.EntityFrameworkCore;
using DataAccess.Entities;
using DataAccess.Interfaces;
using DataAccess.Mappings;

namespace DataAccess.Repositories;

/// <summary>
/// Apart from the factory the class holds no state, so one instance can serve concurrent calls that
/// each get a separate context.
/// </summary>
public class ItemRepository : IItemRepository
{
    /// <summary>
    /// This is the only dependency; each call to Create yields a context bound to the given
    /// settings.
    /// </summary>
    private readonly ICanopyContextFactory _contextFactory;

    public ItemRepository(ICanopyContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Inserts and updates are staged on one context and then saved by a single SaveChanges inside
    /// one transaction, and the returned models are mapped from the tracked entities afterwards.
    /// Example: for input [A(default id), B(id 5), C(default id), D(id 99, no row)], A and C are
    /// inserted, B is updated, D is dropped, and the result is [A, C, B]. If an existing id appears
    /// twice, both models update the same tracked entity, the later one wins, and that entity
    /// appears twice in the result.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> AddOrUpdateItemsAsync(DataAccessSettings dataAccessSettings, IEnumerable<ItemModel> itemModels, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The input is materialised once because it is enumerated by two Where filters and a
        // count.
        var itemModelsList = itemModels.ToList();
        // An empty batch returns before any context or transaction is opened.
        if (itemModelsList.Count == 0) return [];

        using var context = _contextFactory.Create(dataAccessSettings);
        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // Models with the default id are new and get inserted; all others are updates of rows
            // already stored.
            var newItemModels = itemModelsList.Where(itemModel => itemModel.Id == ItemId.Default).ToList();
            var existingItemModels = itemModelsList.Where(itemModel => itemModel.Id != ItemId.Default).ToList();

            // This collects inserted and updated entities in the order they were staged, and that
            // order becomes the order of the result.
            var addedOrUpdatedEntities = new List<Item>();

            foreach (var itemModel in newItemModels)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The new entity is tracked as Added, and its key is filled in only when
                // SaveChanges runs.
                var itemEntity = itemModel.ToEntity();
                context.Items.Add(itemEntity);
                addedOrUpdatedEntities.Add(itemEntity);
            }

            if (existingItemModels.Count > 0)
            {
                // The ids are materialised into a list so the Contains filter can be translated
                // into SQL.
                var itemIds = existingItemModels.Select(itemModel => itemModel.Id).ToList();
                // The navigations are loaded and tracked so UpdateEntity can change child
                // collections against their current rows, not empty ones.
                var existingItemEntities = await context.Items
                    .Where(itemEntity => itemIds.Contains(itemEntity.Id))
                    .Include(itemEntity => itemEntity.Assets)
                    .Include(itemEntity => itemEntity.CustomMetadataFieldValues)
                    .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                    .Include(itemEntity => itemEntity.DefaultMetadataFieldValues)
                    .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                    .Include(itemEntity => itemEntity.ItemTags)
                    .ThenInclude(itemTag => itemTag.Tag)
                    .Include(itemEntity => itemEntity.StorageItems)
                    .ThenInclude(storageItem => storageItem.Storage)
                    .ToListAsync(cancellationToken);

                // Keys are unique here because the ids come from stored rows that the context
                // tracks once each.
                var existingItemEntitiesById = existingItemEntities.ToDictionary(itemEntity => itemEntity.Id);

                foreach (var itemModel in existingItemModels)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Ids with no stored row are skipped silently and are left out of the returned
                    // list.
                    if (!existingItemEntitiesById.TryGetValue(itemModel.Id, out var itemEntity)) continue;

                    // UpdateEntity mutates the tracked entity in place, and the change tracker
                    // turns those edits into UPDATE, INSERT or DELETE statements on save.
                    itemModel.UpdateEntity(itemEntity);
                    addedOrUpdatedEntities.Add(itemEntity);
                }
            }

            // Saving first assigns database ids to the inserted entities, so the returned models
            // carry their new ids.
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // New items come first in the result and updated items follow, each in input order.
            return addedOrUpdatedEntities.ToModels();
        }
        catch
        {
            // Rollback undoes both the inserts and the updates, so a failure in any item leaves
            // the batch unapplied.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }


    /// <summary>
    /// The helper's task is returned directly, without awaiting it here.
    /// </summary>
    public Task HideItemAsync(DataAccessSettings dataAccessSettings, ItemId itemId, CancellationToken cancellationToken = default)
    {
        return SetItemHiddenAsync(dataAccessSettings, itemId, true, cancellationToken);
    }

    public Task UnhideItemAsync(DataAccessSettings dataAccessSettings, ItemId itemId, CancellationToken cancellationToken = default)
    {
        return SetItemHiddenAsync(dataAccessSettings, itemId, false, cancellationToken);
    }

    /// <summary>
    /// Hide and unhide differ only in the flag, so both go through this one set-based update.
    /// </summary>
    private async Task SetItemHiddenAsync(DataAccessSettings dataAccessSettings, ItemId itemId, bool isHidden, CancellationToken cancellationToken)
    {
        using var context = _contextFactory.Create(dataAccessSettings);

        // This is a single UPDATE statement with no load or change tracking. An unknown id changes
        // no row and raises no error.
        await context.Items
            .Where(item => item.Id == itemId)
            .ExecuteUpdateAsync(updates => updates.SetProperty(item => item.IsHidden, isHidden), cancellationToken);
    }

    /// <summary>
    /// Returns every item linked to at least one of the given storages, each item once even when it
    /// sits in several of them. The Include of StorageItems loads all of an item's links, not only
    /// those to the requested storages.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetItemsAsync(DataAccessSettings dataAccessSettings, IEnumerable<StorageId> storageIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The list is needed both for the empty check and as a collection that can be translated
        // into an SQL IN filter.
        var storageIdsList = storageIds.ToList();
        if (storageIdsList.Count == 0) return [];

        using var context = _contextFactory.Create(dataAccessSettings);

        // AsSplitQuery loads each included collection with a separate SQL query instead of one
        // wide join, so several collections per item do not multiply the result rows.
        var itemEntities = await context.Items.AsNoTracking()
            .Where(item => item.StorageItems.Any(storageItem => storageIdsList.Contains(storageItem.StorageId)))
            .Include(item => item.Assets)
            .Include(item => item.CustomMetadataFieldValues)
            .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
            .Include(item => item.DefaultMetadataFieldValues)
            .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
            .Include(item => item.ItemTags)
            .ThenInclude(itemTag => itemTag.Tag)
            .Include(item => item.StorageItems)
            .ThenInclude(storageItem => storageItem.Storage)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        return itemEntities.ToModels();
    }

    /// <summary>
    /// Ids with no stored row are absent from the result, a duplicated id yields the item once, and
    /// the result is not ordered to match the input.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetItemsByIdsAsync(DataAccessSettings dataAccessSettings, IEnumerable<ItemId> itemIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var itemIdsList = itemIds.ToList();
        if (itemIdsList.Count == 0) return [];

        using var context = _contextFactory.Create(dataAccessSettings);

        var itemEntities = await context.Items.AsNoTracking()
            .Where(item => itemIdsList.Contains(item.Id))
            .Include(item => item.Assets)
            .Include(item => item.CustomMetadataFieldValues)
            .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
            .Include(item => item.DefaultMetadataFieldValues)
            .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
            .Include(item => item.ItemTags)
            .ThenInclude(itemTag => itemTag.Tag)
            .Include(item => item.StorageItems)
            .ThenInclude(storageItem => storageItem.Storage)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        return itemEntities.ToModels();
    }

    /// <summary>
    /// An item is returned when it is in one of the storages and at least one bit of
    /// unprocessedJobs is set in neither mask. Example: with mask 0b0110, processed 0b0010 and
    /// failed 0b0000, the check gives 0b0010 != 0b0110, so the item is included; with failed 0b0100
    /// the check gives 0b0110, so it is excluded. A mask of 0 matches no item, because x &amp; 0
    /// always equals 0.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetItemsWithUnprocessedJobsAsync(DataAccessSettings dataAccessSettings, IEnumerable<StorageId> storageIds, ProcessedItemJobs unprocessedJobs, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var storageIdsList = storageIds.ToList();
        if (storageIdsList.Count == 0) return [];

        using var context = _contextFactory.Create(dataAccessSettings);

        var itemEntities = await context.Items.AsNoTracking()
            .Where(itemEntity =>
                itemEntity.StorageItems.Any(storageItemEntity => storageIdsList.Contains(storageItemEntity.StorageId)) &&
                ((itemEntity.ProcessedJobs | itemEntity.FailedJobs) & (int)unprocessedJobs) != (int)unprocessedJobs)
            .Include(itemEntity => itemEntity.Assets)
            .Include(itemEntity => itemEntity.CustomMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField)
            .Include(itemEntity => itemEntity.DefaultMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField)
            .Include(itemEntity => itemEntity.ItemTags)
            .ThenInclude(itemTagEntity => itemTagEntity.Tag)
            .Include(itemEntity => itemEntity.StorageItems)
            .ThenInclude(storageItemEntity => storageItemEntity.Storage)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        return itemEntities.ToModels();
    }

    /// <summary>
    /// No storage filter applies, so all items are scanned. Every bit of processedJobs must be set
    /// in ProcessedJobs, and a failed bit does not satisfy that part. Also at least one bit of
    /// unprocessedJobs must be in neither mask. Example: processedJobs 0b0001 and unprocessedJobs
    /// 0b0010 match ProcessedJobs 0b0001 with FailedJobs 0b0000. Passing processedJobs 0 makes the
    /// first condition always true.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetItemsWithProcessedJobsAndUnprocessedJobsAsync(DataAccessSettings dataAccessSettings, ProcessedItemJobs processedJobs, ProcessedItemJobs unprocessedJobs, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        var itemEntities = await context.Items.AsNoTracking()
            .Where(itemEntity =>
                (itemEntity.ProcessedJobs & (int)processedJobs) == (int)processedJobs &&
                ((itemEntity.ProcessedJobs | itemEntity.FailedJobs) & (int)unprocessedJobs) != (int)unprocessedJobs)
            .Include(itemEntity => itemEntity.Assets)
            .Include(itemEntity => itemEntity.CustomMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField)
            .Include(itemEntity => itemEntity.DefaultMetadataFieldValues)
            .ThenInclude(metadataFieldValueEntity => metadataFieldValueEntity.MetadataField)
            .Include(itemEntity => itemEntity.ItemTags)
            .ThenInclude(itemTagEntity => itemTagEntity.Tag)
            .Include(itemEntity => itemEntity.StorageItems)
            .ThenInclude(storageItemEntity => storageItemEntity.Storage)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        return itemEntities.ToModels();
    }

    /// <summary>
    /// Returns items among the given ids whose ProcessedJobs lacks at least one bit of
    /// requiredJobs. FailedJobs is not consulted here, so an item whose required job failed is
    /// still returned. Ids with no row are skipped, and results are concatenated in chunk order.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetSharedItemsNeedingResumeAsync(
        DataAccessSettings dataAccessSettings,
        IEnumerable<ItemId> sharedItemIds,
        ProcessedItemJobs requiredJobs,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Distinct stops an id from appearing in two chunks, which would load the same item twice.
        var itemIds = sharedItemIds.Distinct().ToList();
        if (itemIds.Count == 0)
        {
            return [];
        }

        // The batch size keeps each chunk's id list well under the number of bound parameters a
        // single SQLite statement accepts. Example: 900 / 6 = 150 ids per query.
        const int ParameterCapacity = 900;
        // This constant is used only in the batch-size division above.
        const int EntityCount = 6;
        // Math.Max keeps the chunk size at least 1 if the constants change, because Chunk throws
        // on a size of 0.
        var batchSize = Math.Max(1, ParameterCapacity / EntityCount);

        using var context = _contextFactory.Create(dataAccessSettings);
        // Results from all chunks are collected here and mapped once at the end.
        var itemEntities = new List<Item>();

        // Chunk yields arrays of up to batchSize ids, with a shorter last chunk. Example: 400 ids
        // with a size of 150 give chunks of 150, 150 and 100.
        foreach (var sharedItemIdsChunk in itemIds.Chunk(batchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The same context runs every chunk, and because the query is not tracked, no entities
            // build up in it between chunks. This query has no split, so each chunk is one joined
            // statement.
            var batchEntities = await context.Items.AsNoTracking()
                .Where(item => sharedItemIdsChunk.Contains(item.Id) && (item.ProcessedJobs & (int)requiredJobs) != (int)requiredJobs)
                .Include(item => item.Assets)
                .Include(item => item.CustomMetadataFieldValues)
                .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                .Include(item => item.DefaultMetadataFieldValues)
                .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                .Include(item => item.ItemTags)
                .ThenInclude(itemTag => itemTag.Tag)
                .Include(item => item.StorageItems)
                .ThenInclude(storageItem => storageItem.Storage)
                .ToListAsync(cancellationToken);

            itemEntities.AddRange(batchEntities);
        }

        return itemEntities.ToModels();
    }

    /// <summary>
    /// Only the given bits are removed from FailedJobs, and ProcessedJobs is left as it is.
    /// Example: FailedJobs 0b1010 with jobs 0b0010 becomes 0b1000. A cleared job that is not
    /// processed counts as outstanding again in the unprocessed queries. Repeated ids are harmless
    /// because clearing a bit twice has the same effect as clearing it once.
    /// </summary>
    public async Task ClearFailedItemJobsAsync(
        DataAccessSettings dataAccessSettings,
        IEnumerable<ItemId> itemIds,
        ProcessedItemJobs jobs,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        const int ParameterCapacity = 900;
        const int EntityCount = 6;
        var batchSize = Math.Max(1, ParameterCapacity / EntityCount);

        using var context = _contextFactory.Create(dataAccessSettings);

        // Chunks run as separate statements with no transaction, so a cancel or error part way
        // leaves the earlier chunks updated. An empty itemIds runs no statement.
        foreach (var itemIdsChunk in itemIds.Chunk(batchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ExecuteUpdate computes the new mask in SQL per row, so no items are loaded and no
            // change tracking is involved.
            await context.Items
                .Where(item => itemIdsChunk.Contains(item.Id))
                .ExecuteUpdateAsync(updates => updates.SetProperty(
                    item => item.FailedJobs,
                    item => item.FailedJobs & ~(int)jobs), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Collections are deduplicated by hash and then matched in chunks against the hash column
    /// stored on each item. One hash can match several items. An item cannot appear twice, because
    /// each item has a single hash and no hash is repeated across chunks. Collections with no
    /// matching item contribute nothing.
    /// </summary>
    public async Task<IEnumerable<ItemModel>> GetItemsByAssetIdentityCollectionsAsync(DataAccessSettings dataAccessSettings, IEnumerable<IReadOnlyList<AssetIdentity>> assetIdentityCollections, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        const int ParameterCapacity = 900;
        const int EntityCount = 6;
        var batchSize = Math.Max(1, ParameterCapacity / EntityCount);

        using var context = _contextFactory.Create(dataAccessSettings);
        var itemEntities = new List<Item>();

        foreach (var identityBatch in assetIdentityCollections
            .DistinctBy(assetIdentityCollection => assetIdentityCollection.GetAssetIdentityCollectionHash())
            .Chunk(batchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each collection is matched through the stored hash of the item's asset names and sizes.
            var identityHashes = identityBatch.Select(identityCollection => identityCollection.GetAssetIdentityCollectionHash()).ToList();
            // The query reads without tracking and does not split, so each chunk is one joined
            // statement that only reads.
            var currentEntities = await context.Items.AsNoTracking()
                .Where(item => identityHashes.Contains(item.AssetIdentityCollectionHash))
                .Include(item => item.Assets)
                .Include(item => item.CustomMetadataFieldValues)
                .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                .Include(item => item.DefaultMetadataFieldValues)
                .ThenInclude(metadataFieldValue => metadataFieldValue.MetadataField)
                .Include(item => item.ItemTags)
                .ThenInclude(itemTag => itemTag.Tag)
                .Include(item => item.StorageItems)
                .ThenInclude(storageItem => storageItem.Storage)
                .ToListAsync(cancellationToken);

            itemEntities.AddRange(currentEntities);
        }

        return itemEntities.ToModels();
    }

    /// <summary>
    /// The storage link must match storage, item and path together. The method returns null when no
    /// such link exists, and FirstOrDefault takes one row without throwing if several match.
    /// </summary>
    public async Task<StorageItemModel?> GetStorageItemAsync(DataAccessSettings dataAccessSettings, StorageId storageId, ItemId itemId, NormalizedPath path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        // The Storage navigation is loaded so the mapped model carries its storage details.
        var storageItemEntity = await context.StorageItems.AsNoTracking()
            .Include(si => si.Storage)
            .FirstOrDefaultAsync(si => si.StorageId == storageId && si.ItemId == itemId && si.Path == path, cancellationToken);

        return storageItemEntity?.ToModel();
    }

    /// <summary>
    /// The link is loaded with tracking so that setting FileState marks only that column as
    /// changed, and SaveChanges then issues the UPDATE. The save runs without an explicit
    /// transaction.
    /// </summary>
    public async Task UpdateStorageItemFileStateAsync(DataAccessSettings dataAccessSettings, StorageId storageId, ItemId itemId, NormalizedPath path, FileState fileState, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        // Tracking is required here; a no-tracking load would make the SaveChanges below write
        // nothing.
        var storageItemEntity = await context.StorageItems
            .FirstOrDefaultAsync(si => si.StorageId == storageId && si.ItemId == itemId && si.Path == path, cancellationToken);

        // A missing storage row is ignored rather than reported.
        if (storageItemEntity is null) return;

        storageItemEntity.FileState = fileState;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// This follows the same load, set and save pattern as the file-state update, but writes the
    /// checksum column.
    /// </summary>
    public async Task UpdateStorageItemChecksumAsync(DataAccessSettings dataAccessSettings, StorageId storageId, ItemId itemId, NormalizedPath path, Checksum checksum, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        var storageItemEntity = await context.StorageItems
            .FirstOrDefaultAsync(si => si.StorageId == storageId && si.ItemId == itemId && si.Path == path, cancellationToken);

        // A missing storage row is ignored rather than reported.
        if (storageItemEntity is null) return;

        storageItemEntity.Checksum = checksum;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Sets each stored asset's checksum from the dictionary in one transaction. An empty
    /// dictionary returns before any context is opened.
    /// </summary>
    public async Task UpdateAssetChecksumsAsync(DataAccessSettings dataAccessSettings, IReadOnlyDictionary<AssetId, Checksum> assetChecksums, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (assetChecksums.Count == 0) return;

        using var context = _contextFactory.Create(dataAccessSettings);
        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // The keys are copied into a list so the Contains filter translates into SQL.
            var assetIds = assetChecksums.Keys.ToList();
            // The assets are loaded with tracking so the assignments below are detected and saved.
            var assetEntities = await context.Assets
                .Where(a => assetIds.Contains(a.Id))
                .ToListAsync(cancellationToken);

            foreach (var assetEntity in assetEntities)
            {
                // Every loaded id came from the dictionary keys, so this lookup cannot miss. Ids
                // with no stored asset are skipped.
                assetEntity.Checksum = assetChecksums[assetEntity.Id];
            }

            // One SaveChanges writes every changed asset, and the transaction commits only after
            // all of them are written.
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the full ProcessedJobs mask after the update, not just the job bit. Example: with
    /// ProcessedJobs 0b0001, FailedJobs 0b0100 and job 0b0100, the row becomes processed 0b0101 and
    /// failed 0b0000, and the method returns 0b0101.
    /// </summary>
    public async Task<ProcessedItemJobs> MarkItemJobAsProcessedAsync(DataAccessSettings dataAccessSettings, ItemId itemId, ProcessedItemJobs job, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The UPDATE and the read-back run as two statements on this context with no transaction
        // between them.
        using var context = _contextFactory.Create(dataAccessSettings);

        // The bitwise update runs in SQL, so concurrent marks on other bits of the same row are
        // not lost through a read-modify-write. The job value is passed as a parameter, not
        // spliced into the text. Marking a job processed also clears its failed bit, so the two
        // masks never share that bit.
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE Items
            SET ProcessedJobs = ProcessedJobs | {(int)job},
                FailedJobs = FailedJobs & ~{(int)job}
            WHERE Id = {itemId.Value}
            """, cancellationToken);

        // The mask is read back after the update. SingleAsync throws when the id has no row, even
        // though the UPDATE itself touched nothing.
        return (ProcessedItemJobs)await context.Items.AsNoTracking()
            .Where(item => item.Id == itemId)
            .Select(item => item.ProcessedJobs)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Example: with ProcessedJobs 0b0011, FailedJobs 0b0000 and job 0b0010, the row becomes failed
    /// 0b0010 and processed 0b0001, and the method returns 0b0010.
    /// </summary>
    public async Task<ProcessedItemJobs> MarkItemJobAsFailedAsync(DataAccessSettings dataAccessSettings, ItemId itemId, ProcessedItemJobs job, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        // This is the mirror of marking processed: the failed bit is set and the processed bit is
        // cleared. It returns the failed mask, not the processed one.
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE Items
            SET FailedJobs = FailedJobs | {(int)job},
                ProcessedJobs = ProcessedJobs & ~{(int)job}
            WHERE Id = {itemId.Value}
            """, cancellationToken);

        // As with the processed mark, SingleAsync throws when the id has no row.
        return (ProcessedItemJobs)await context.Items.AsNoTracking()
            .Where(item => item.Id == itemId)
            .Select(item => item.FailedJobs)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// A null ScrubCount reads as 0, and a missing item makes SingleAsync throw.
    /// </summary>
    public async Task<int> GetScrubCountAsync(DataAccessSettings dataAccessSettings, ItemId itemId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        return await context.Items.AsNoTracking()
            .Where(item => item.Id == itemId)
            .Select(item => item.ScrubCount ?? 0)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// The given value replaces the stored count as is, with no increment and no range check. A
    /// stored 0 and a stored null both read back as 0.
    /// </summary>
    public async Task UpdateScrubCountAsync(DataAccessSettings dataAccessSettings, ItemId itemId, int scrubCount, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // This throws when the item is missing, and the catch block rolls the transaction
            // back.
            var itemEntity = await context.Items.SingleAsync(item => item.Id == itemId, cancellationToken);
            itemEntity.ScrubCount = scrubCount;

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the ProcessedJobs mask after clearing. Example: with ProcessedJobs 0b0111,
    /// FailedJobs 0b1010 and job 0b0011, the row becomes processed 0b0100 and failed 0b1000, and
    /// the method returns 0b0100.
    /// </summary>
    public async Task<ProcessedItemJobs> MarkItemJobAsUnprocessedAsync(DataAccessSettings dataAccessSettings, ItemId itemId, ProcessedItemJobs job, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        // Both bits are cleared, so the job counts as never run and the unprocessed queries pick
        // it up again.
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE Items
            SET ProcessedJobs = ProcessedJobs & ~{(int)job},
                FailedJobs = FailedJobs & ~{(int)job}
            WHERE Id = {itemId.Value}
            """, cancellationToken);

        // SingleAsync throws when the id has no row, and it reads the value as it stands after the
        // update.
        return (ProcessedItemJobs)await context.Items.AsNoTracking()
            .Where(item => item.Id == itemId)
            .Select(item => item.ProcessedJobs)
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Sets one column on a tracked item inside a transaction. A missing item throws, and the catch
    /// rolls the transaction back before rethrowing.
    /// </summary>
    public async Task UpdatePosterThumbnailIndexAsync(DataAccessSettings dataAccessSettings, ItemId itemId, int posterThumbnailIndex, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // This throws when the item is missing. The index is stored without any range check.
            var itemEntity = await context.Items.SingleAsync(item => item.Id == itemId, cancellationToken);

            itemEntity.PosterThumbnailIndex = posterThumbnailIndex;
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
