/*
 * Manages known storages: it looks up a storage root by identifier, sets itself up and tears
 * itself down, and adds, updates or removes storage roots.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Interfaces;

public interface IStorageService
{
    Option<StorageRoot> GetStorageRoot(StorageIdentifier storageIdentifier);
    Task InitializeAsync(CancellationToken cancellationToken = default);
    void Deinitialize();
    Task AddOrUpdateStorageAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default);
    Task RemoveStorageAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default);
}
