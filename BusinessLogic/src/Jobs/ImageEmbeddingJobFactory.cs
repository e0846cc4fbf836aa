/*
 * Factory for an image-embedding job for an item found in several storages, along with its failure
 * reason for when no thumbnails are found.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public enum ImageEmbeddingJobFailureReason
{
    NoThumbnailsFound,
}

public delegate ImageEmbeddingJob ImageEmbeddingJobFactory(
    IReadOnlyCollection<StorageId> storageIds,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    params JobIdentifier[] jobIdentifierDependencies
);
