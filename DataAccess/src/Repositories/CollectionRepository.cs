using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataAccess.Entities;
using DataAccess.Interfaces;
using DataAccess.Mappings;
using Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace DataAccess.Repositories;

/// <summary>
/// Repository for managing collection-related data access operations.
/// Implements collection CRUD and item management operations.
/// </summary>
public class CollectionRepository : Domain.Interfaces.Repositories.ICollectionRepository
{
    private readonly ICanopyContextFactory _contextFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="CollectionRepository"/> class.
    /// </summary>
    public CollectionRepository(ICanopyContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Adds a new collection with the specified name.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="name">The name of the new collection.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The newly created collection model with its assigned ID.</returns>
    public async Task<CollectionModel> AddCollectionAsync(
        DataAccessSettings dataAccessSettings,
        string name,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            var collection = new Collection
            {
                Name = name,
                CollectionItems = new List<CollectionItem>()
            };

            context.Collections.Add(collection);
            // Saving fills the database-generated Id before the model is built.
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return collection.ToModel();
        }
        catch (DbUpdateException exception)
        {
            // The unique index on the name refuses a second collection of the same name.
            await transaction.RollbackAsync(cancellationToken);
            throw new ArgumentException($"A collection named '{name}' already exists", nameof(name), exception);
        }
        catch
        {
            // Rollback uses the same token, so a cancelled request can also cancel the rollback;
            // disposing the transaction still discards uncommitted work.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Renames an existing collection.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="collectionId">The ID of the collection to rename.</param>
    /// <param name="name">The new name for the collection.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The updated collection model.</returns>
    /// <exception cref="ArgumentException">Thrown when the collection with the specified ID is not found.</exception>
    public async Task<CollectionModel> RenameCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        string name,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // Items are included only so the returned model reflects the collection's current
            // contents; the rename itself touches just the name.
            var collection = await context.Collections
                                          .Include(ce => ce.CollectionItems)
                                          .FirstOrDefaultAsync(ce => ce.Id == collectionId, cancellationToken);

            if (collection is null)
                throw new ArgumentException($"Collection with ID {collectionId} not found");

            collection.Name = name;

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return collection.ToModel();
        }
        catch (DbUpdateException exception)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new ArgumentException($"A collection named '{name}' already exists", nameof(name), exception);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Deletes a collection from the system.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="collectionId">The ID of the collection to delete.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    public async Task DeleteCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        CancellationToken cancellationToken = default)
    {
        // Checking cancellation first avoids opening a context and a transaction for a request
        // that is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // The join rows are deleted before the collection row so the collection delete does
            // not run while rows still reference it. ExecuteDeleteAsync runs directly in the
            // database and bypasses the change tracker, but it still joins the open transaction.
            await context.CollectionItems
                         .Where(cie => cie.CollectionId == collectionId)
                         .ExecuteDeleteAsync(cancellationToken);

            // Deleting an unknown id removes nothing and raises no error, unlike rename and the
            // item operations, which throw when the collection is missing.
            await context.Collections
                         .Where(ce => ce.Id == collectionId)
                         .ExecuteDeleteAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Retrieves all collections.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>A collection of all collection models.</returns>
    public async Task<IEnumerable<CollectionModel>> GetCollectionsAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);

        // No transaction is opened because this method only reads, and every collection is loaded
        // with its items for mapping.
        var collectionEntities = await context.Collections
                                              .Include(ce => ce.CollectionItems)
                                              .ToListAsync(cancellationToken);

        return collectionEntities.ToModels();
    }

    /// <summary>
    /// Adds items to an existing collection.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="collectionId">The ID of the collection to add items to.</param>
    /// <param name="itemIds">The IDs of the items to add to the collection.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The updated collection model.</returns>
    /// <exception cref="ArgumentException">Thrown when the collection or any item is not found.</exception>
    public async Task<CollectionModel> AddItemsToCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        IEnumerable<ItemId> itemIds,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // Existing items are loaded so that ids already present can be filtered out in memory
            // and the updated model can be returned.
            var collectionEntity = await context.Collections
                                                .Include(ce => ce.CollectionItems)
                                                .FirstOrDefaultAsync(ce => ce.Id == collectionId, cancellationToken);

            if (collectionEntity == null)
                throw new ArgumentException($"Collection with ID {collectionId} not found");

            var existingCollectionItemIds = collectionEntity.CollectionItems.Select(cie => cie.ItemId).ToHashSet();
            // Distinct drops repeated ids in the request and the filter skips items already in the
            // collection, so adding an item twice is a no-op rather than a duplicate join row.
            // Example: existing {A}, request [A, B, B] gives [B].
            var itemIdsToAdd = itemIds.Distinct().Where(itemId => !existingCollectionItemIds.Contains(itemId))
                                      .ToList();

            // One query checks every candidate id against the Items table, so a batch costs a
            // single round trip instead of one lookup per item.
            var existingItemIds = await context.Items.Where(ie => itemIdsToAdd.Contains(ie.Id))
                                               .Select(ie => ie.Id)
                                               .ToHashSetAsync(cancellationToken);

            // The whole batch is rejected on the first unknown id, before any join row is added,
            // so a request with one bad id leaves the collection unchanged.
            var notFoundItemId = itemIdsToAdd.FirstOrDefault(itemId => !existingItemIds.Contains(itemId));

            // This check assumes ItemId is a reference type, since FirstOrDefault on an empty
            // match yields null only then.
            if (notFoundItemId is not null)
                throw new ArgumentException($"Item with ID {notFoundItemId} not found");

            foreach (var itemId in itemIdsToAdd)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Setting both CollectionId and the Collection navigation keeps the in-memory list
                // consistent, so the model returned below already includes the new items without a
                // reload.
                collectionEntity.CollectionItems.Add(new CollectionItem
                {
                    CollectionId = collectionId,
                    ItemId = itemId,
                    Collection = collectionEntity
                });
            }

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return collectionEntity.ToModel();
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Removes items from an existing collection.
    /// </summary>
    /// <param name="dataAccessSettings">The data access settings containing authentication information.</param>
    /// <param name="collectionId">The ID of the collection to remove items from.</param>
    /// <param name="itemIds">The IDs of the items to remove from the collection.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The updated collection model.</returns>
    /// <exception cref="ArgumentException">Thrown when the collection is not found.</exception>
    public async Task<CollectionModel> RemoveItemsFromCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        IEnumerable<ItemId> itemIds,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var context = _contextFactory.Create(dataAccessSettings);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            var collectionEntity = await context.Collections
                                                .Include(ce => ce.CollectionItems)
                                                .FirstOrDefaultAsync(ce => ce.Id == collectionId, cancellationToken);

            if (collectionEntity == null)
                throw new ArgumentException($"Collection with ID {collectionId} not found");

            // Ids that are not in the collection are ignored rather than reported, so removing an
            // absent item succeeds silently. Duplicates in the request collapse here.
            var itemIdsToRemove = itemIds.ToHashSet();

            // The matches are copied to a list first because the loop below removes from
            // CollectionItems, and changing a collection while enumerating it would throw.
            var collectionItemsToRemove = collectionEntity.CollectionItems
                                                          .Where(cie => itemIdsToRemove.Contains(cie.ItemId))
                                                          .ToList();

            foreach (var collectionItem in collectionItemsToRemove)
            {
                // Removing from the navigation list keeps the returned model accurate, and the
                // explicit context removal marks the join row for deletion in SaveChangesAsync.
                collectionEntity.CollectionItems.Remove(collectionItem);
                context.CollectionItems.Remove(collectionItem);
            }

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return collectionEntity.ToModel();
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
