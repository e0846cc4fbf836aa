/*
 * Asynchronous contract for creating, renaming, deleting and listing collections, and for adding
 * items to or removing them from a collection. Every call takes the DataAccessSettings to work
 * against, and an optional cancellation token.
 */
using Domain.Models;

namespace Domain.Interfaces.Repositories;

public interface ICollectionRepository
{
    /// <summary>
    /// Creates a collection with the given name and returns it as a CollectionModel.
    /// </summary>
    Task<CollectionModel> AddCollectionAsync(
        DataAccessSettings dataAccessSettings,
        string name,
        CancellationToken cancellationToken = default
    );

    Task<CollectionModel> RenameCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        string name,
        CancellationToken cancellationToken = default
    );

    Task DeleteCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        CancellationToken cancellationToken = default
    );

    Task<IEnumerable<CollectionModel>> GetCollectionsAsync(
        DataAccessSettings dataAccessSettings,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Both item methods take a sequence of item ids for one collection and return a
    /// CollectionModel.
    /// </summary>
    Task<CollectionModel> AddItemsToCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        IEnumerable<ItemId> itemIds,
        CancellationToken cancellationToken = default
    );

    Task<CollectionModel> RemoveItemsFromCollectionAsync(
        DataAccessSettings dataAccessSettings,
        CollectionId collectionId,
        IEnumerable<ItemId> itemIds,
        CancellationToken cancellationToken = default
    );
}
