/*
 * Declares adding locations and listing them by StorageId; unlike the other repositories, neither
 * method takes DataAccessSettings.
 */
using Domain.Models;

namespace Domain.Interfaces.Repositories
{
    public interface ILocationRepository
    {
        Task<LocationModel> AddLocationAsync(
            LocationModel locationModel,
            CancellationToken cancellationToken = default);

        Task<IEnumerable<LocationModel>> GetLocationsByStorageIdAsync(
            StorageId storageId,
            CancellationToken cancellationToken = default);
    }
}
