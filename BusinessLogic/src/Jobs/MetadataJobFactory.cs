/*
 * Factory for a metadata job on one item's path, together with its failure reason.
 */
using Domain.Models;

namespace BusinessLogic.Jobs;

public enum MetadataJobFailureReason
{
    NoMetadataFieldsRetrieved,
}

public delegate MetadataJob MetadataJobFactory(
    StorageId storageId,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    PlatformPath platformPath
);
