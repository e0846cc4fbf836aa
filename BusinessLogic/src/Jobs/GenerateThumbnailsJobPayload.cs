/*
 * Success result of thumbnail generation: the scrub count, tagged by default as the thumbnail job.
 */
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public sealed record GenerateThumbnailsJobPayload(int ScrubCount, ProcessedItemJobs ProcessedJob = ProcessedItemJobs.GenerateThumbnailsJob)
    : IJobPayload;
