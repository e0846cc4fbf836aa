/*
 * Defines the factory for a job that generates an item's thumbnails from a settings snapshot and a
 * poster index, along with its failure reason for when no thumbnails come back.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public enum GenerateThumbnailsJobFailureReason
{
    NoThumbnailsRetrieved,
}

public delegate GenerateThumbnailsJob GenerateThumbnailsJobFactory(
    StorageId storageId,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    PlatformPath platformPath,
    SettingsSnapshot settingsSnapshot,
    int posterThumbnailIndex,
    params JobIdentifier[] jobIdentifierDependencies
);
