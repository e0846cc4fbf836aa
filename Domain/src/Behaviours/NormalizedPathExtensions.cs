/*
 * Helpers that build storage-relative paths and test whether one lies inside another.
 */
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;

namespace Domain.Behaviours;

public static class NormalizedPathExtensions
{
    public static NormalizedPath ToNormalizedPath(
        this PlatformPath platformPath,
        StorageRoot storageRoot
    )
    {
        // Path of platformPath relative to the storage root; Path.GetRelativePath returns '.' for
        // the root itself.
        return new NormalizedPath(Path.GetRelativePath(storageRoot, platformPath));
    }

    public static NormalizedPath Append(
        this NormalizedPath normalizedPath,
        string segment
    )
    {
        return new NormalizedPath(Path.Combine(normalizedPath.Value, segment));
    }

    public static bool IsSameOrDescendantOf(
        this NormalizedPath normalizedPath,
        NormalizedPath parentNormalizedPath
    )
    {
        // A parent of '.' is the storage root and contains everything. Otherwise the check is
        // ordinal, so case-sensitive, and needs a '/' boundary: 'photos/2020' is under 'photos',
        // but 'photos2' is not.
        return parentNormalizedPath.Value == "." ||
            normalizedPath.Value.Equals(parentNormalizedPath.Value, StringComparison.Ordinal) ||
            normalizedPath.Value.StartsWith(parentNormalizedPath.Value + "/", StringComparison.Ordinal);
    }
}
