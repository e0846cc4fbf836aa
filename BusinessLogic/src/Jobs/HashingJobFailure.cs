/*
 * Failure result of the hashing job, carrying only the reason code.
 */
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace BusinessLogic.Jobs;

public sealed record HashingJobFailure(HashingJobFailureReason Reason)
    : IJobFailure;
