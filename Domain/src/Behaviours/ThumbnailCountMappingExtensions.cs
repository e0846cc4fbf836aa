/*
 * Chooses how many thumbnails to expect for a duration in seconds.
 */
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Domain.Models;

namespace Domain.Behaviours;

public static class ThumbnailCountMappingExtensions
{
    public static int GetExpectedCount(
        this IReadOnlyList<ThumbnailCountMapping> thumbnailCountMapping,
        double duration
    )
    {
        // Sorts by MaxDurationSeconds and takes the first bound at or above the duration. With
        // bounds 60→3 and 300→10, 90 seconds gives 10. Reduce's fallback is the largest Count, and
        // an empty mapping gives 1.
        if (thumbnailCountMapping.Count > 0)
        {
            return Option.Some(thumbnailCountMapping.OrderBy(tcm => tcm.MaxDurationSeconds)
                .FirstOrDefault(tcm => duration <= tcm.MaxDurationSeconds))
                .Map(tcm => tcm.Count)
                .Reduce(thumbnailCountMapping.Max(tcm => tcm.Count));
        }
        return 1;
    }
}
