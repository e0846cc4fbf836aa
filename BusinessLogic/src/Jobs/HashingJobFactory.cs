/*
 * Factory for a hashing job over one storage item, together with its failure reasons.
 */
using Domain.Models;

namespace BusinessLogic.Jobs;

public enum HashingJobFailureReason
{
    StorageRootNotFound,
    StorageItemNotFound,
}

public delegate HashingJob HashingJobFactory(StorageModel storageModel, ItemModel itemModel);
