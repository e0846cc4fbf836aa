/*
 * Searches a sequence of storages for the first one whose enabled-file data matches an identifier,
 * reusing the HasIdentifier check, and wraps that result in an Option.
 */
using BusinessLogic.Models;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Behaviours;

internal static class StorageDataExtensions
{
    public static Option<StorageData> TryFindByIdentifier(
        this IEnumerable<StorageData> storages,
        StorageIdentifier storageIdentifier
    )
    {
        var storage = storages.FirstOrDefault(storageData =>
            storageData.EnabledFileData.HasIdentifier(storageIdentifier)
        );
        return Option.Some(storage);
    }
}
