/*
 * Appends a path segment to a platform path using Path.Combine.
 */
using Domain.Models;

namespace Domain.Behaviours;

public static class PlatformPathExtensions
{
    public static PlatformPath Append(
        this PlatformPath platformPath,
        string segment
    )
    {
        return new PlatformPath(Path.Combine(platformPath.Value, segment));
    }
}
