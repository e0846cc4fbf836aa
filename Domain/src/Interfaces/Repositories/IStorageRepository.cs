/*
 * Declares adding, listing, finding and deleting storages, each call taking DataAccessSettings.
 */
using Domain.Models;
using Domain.Types;

namespace Domain.Interfaces.Repositories
{
    public interface IStorageRepository
    {
        Task<StorageModel> AddStorageAsync(
            DataAccessSettings settings,
            StorageModel storageModel,
            CancellationToken cancellationToken = default);

        Task<IEnumerable<StorageModel>> GetStoragesAsync(
            DataAccessSettings dataAccessSettings,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// A single storage is fetched by StorageIdentifier but deleted by StorageId, two different
        /// key types.
        /// </summary>
        Task<StorageModel> GetStorageByIdentifierAsync(
            DataAccessSettings dataAccessSettings,
            StorageIdentifier storageIdentifier,
            CancellationToken cancellationToken = default);

        Task DeleteStorageAsync(
            DataAccessSettings dataAccessSettings,
            StorageId storageId,
            CancellationToken cancellationToken = default);
    }
}
