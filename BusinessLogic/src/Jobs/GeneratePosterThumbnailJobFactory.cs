/*
 * Defines the factory for a job that makes one poster thumbnail for an item at a given offset and
 * size, along with its single failure reason.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public enum GeneratePosterThumbnailJobFailureReason
{
    NoThumbnailRetrieved,
}

public delegate GeneratePosterThumbnailJob GeneratePosterThumbnailJobFactory(
    StorageId storageId,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    PlatformPath platformPath,
    int thumbnailOffset,
    int thumbnailSize,
    params JobIdentifier[] jobIdentifierDependencies
);
