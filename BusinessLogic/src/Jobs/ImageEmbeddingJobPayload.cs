/*
 * Success result of the image embedding job, naming that job as processed by default.
 */
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public sealed record ImageEmbeddingJobPayload(ProcessedItemJobs ProcessedJob = ProcessedItemJobs.ImageEmbeddingJob)
    : IJobPayload;
