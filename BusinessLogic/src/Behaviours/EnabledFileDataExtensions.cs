/*
 * Checks whether optional enabled-file data carries a given storage identifier; absent data fails
 * the Some pattern and yields false.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Behaviours;

public static class EnabledFileDataExtensions
{
    public static bool HasIdentifier(this Option<EnabledFileData> enabledFileData, StorageIdentifier storageIdentifier)
    {
        return enabledFileData is Some<EnabledFileData>(var data) && data.StorageIdentifier == storageIdentifier;
    }
}
