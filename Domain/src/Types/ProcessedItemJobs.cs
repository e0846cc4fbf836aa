/*
 * Bit flags recording which processing jobs an item has finished, plus the required set.
 */
namespace Domain.Types
{
    [Flags]
    public enum ProcessedItemJobs
    {
        None = 0,
        MetadataJob = 1,
        GeneratePosterThumbnailJob = 2,
        GenerateThumbnailsJob = 4, 
        ImageEmbeddingJob = 8
    }

    public static class ProcessedItemJobsDefinitions
    { 
        /// <summary>
        /// Combines all four job bits: 1 | 2 | 4 | 8 = 15.
        /// </summary>
        public const ProcessedItemJobs RequiredProcessedJobs = ProcessedItemJobs.MetadataJob
            | ProcessedItemJobs.GeneratePosterThumbnailJob
            | ProcessedItemJobs.GenerateThumbnailsJob
            | ProcessedItemJobs.ImageEmbeddingJob;
    }
}
