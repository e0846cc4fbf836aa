/*
 * Failure result of the image embedding job: which jobs completed, which did not, and why.
 */
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public sealed record ImageEmbeddingJobFailure(
    ProcessedItemJobs ProcessedJobs,
    ProcessedItemJobs UnprocessedJobs,
    ImageEmbeddingJobFailureReason Reason)
    : IJobFailure;
