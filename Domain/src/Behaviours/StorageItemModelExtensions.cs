/*
 * Queries over a collection of storage items, filtered by storage id, plus building a platform
 * path from a storage root.
 */
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;

namespace Domain.Behaviours;

public static class StorageItemModelExtensions
{
    public static PlatformPath CreatePlatformPath(
        this StorageItemModel storageItem,
        StorageRoot storageRoot
    )
    {
        return new PlatformPath(storageRoot, storageItem.NormalizedItemPath);
    }

    /// <summary>
    /// Returns one id per storage item, in order, so a storage used by several items appears
    /// several times.
    /// </summary>
    public static IReadOnlyCollection<StorageId> GetStorageIds(
        this IReadOnlyCollection<StorageItemModel> storageItems
    )
    {
        List<StorageId> storageIds = [];
        storageIds.AddRange(storageItems.Select(storageItem => storageItem.StorageId));
        return storageIds;
    }

    /// <summary>
    /// The set of paths on one storage: duplicate paths collapse and items on other storages are
    /// ignored.
    /// </summary>
    public static IReadOnlySet<NormalizedPath> GetNormalizedItemPaths(
        this IReadOnlyCollection<StorageItemModel> storageItems,
        StorageId storageId
    )
    {
        return storageItems
            .Where(storageItem => storageItem.StorageId == storageId)
            .Select(storageItem => storageItem.NormalizedItemPath)
            .ToHashSet();
    }

    /// <summary>
    /// Wraps the first storage item on the given storage in an Option. FirstOrDefault gives default
    /// when no item matches.
    /// </summary>
    public static Option<StorageItemModel> TryFindFirst(
        this IReadOnlyCollection<StorageItemModel> storageItems,
        StorageId storageId
    )
    {
        return Option.Some(storageItems.FirstOrDefault(
            storageItem => storageItem.StorageId == storageId
        ))!;
    }
}
