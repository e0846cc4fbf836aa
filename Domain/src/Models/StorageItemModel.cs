/*
 * Immutable record describing one stored item with its path, dates, state and size.
 */
using Domain.Types;

namespace Domain.Models;

public record StorageItemModel(
    StorageId StorageId,
    ItemId ItemId,
    NormalizedPath NormalizedItemPath,
    DateTime CreationDate,
    DateTime ModificationDate,
    FileState FileState,
    long FileSize,
    Checksum? Checksum = null
);
