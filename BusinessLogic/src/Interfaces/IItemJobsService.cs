/*
 * Ensures processing jobs exist for a storage's items, given the storage's id and root and a
 * settings snapshot.
 */
using BusinessLogic.Jobs;
using Domain.Models;

namespace BusinessLogic.Interfaces;

public interface IItemJobsService
{
    Task EnsureJobs(
        StorageId storageId,
        StorageRoot storageRoot,
        SettingsSnapshot settingsSnapshot,
        IEnumerable<ItemModel> itemModels,
        CancellationToken cancellationToken = default
    );
}
