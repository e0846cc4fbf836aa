/*
 * Success result of the hashing job: the item's assets and storage entries with their new
 * checksums.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public sealed record HashingJobPayload(IReadOnlyCollection<AssetModel> Assets, IReadOnlyCollection<StorageItemModel> StorageItems)
    : IJobPayload;
