/*
 * Factory delegate that builds a job to add or update discovered items for a storage; the job can
 * optionally depend on other jobs, given by identifier.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public delegate AddOrUpdateItemsJob AddOrUpdateItemsJobFactory(
    StorageRoot storageRoot,
    StorageId storageId,
    IEnumerable<ItemModel> discoveredItemModels,
    SettingsSnapshot settingsSnapshot,
    params JobIdentifier[] jobIdentifierDependencies
);
