/*
 * Sorts jobs by the type of their definition and works out which storages and items they touch. It
 * does this through extension members on notifications, single jobs, job sequences and the job
 * manager. The per-job members (IsActive, IsItemRelatedJob, IsStorageRelatedJob,
 * GetRelatedStorageIds, TryGetItemId) are the building blocks, and the sequence helpers filter
 * with them. Job-manager helpers start from GetAllJobs, narrow to active jobs and then apply those
 * sequence helpers. Most results are lazy LINQ sequences that only run when enumerated; the two
 * cancellable-job methods instead return filled lists.
 */
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Jobs;

public static class JobManagerExtensions
{
    extension(JobNotification notification)
    {
        public bool IsItemRelatedJobNotification
        {
            get
            {
                // True only when the notification is one of these seven lifecycle kinds and at
                // least one of its jobs has an item-related definition; a notification with an
                // empty Jobs collection yields false.
                return notification is JobAddedNotification or JobRemovedNotification or JobCompletedNotification
                           or JobCanceledNotification or JobFaultedNotification or JobFailedNotification
                           or JobBlockedNotification &&
                       notification.Jobs.Any(job => job.IsItemRelatedJob);
            }
        }
    }

    extension(IJob job)
    {
        // Active is decided by the job's runtime state type (waiting, queued or running), not by
        // its definition, so completed, canceled or failed jobs drop out of every "active" helper
        // below.
        public bool IsActive { get { return job is WaitingJob or QueuedJob or RunningJob; } }

        public bool IsItemRelatedJob
        {
            get
            {
                // These are exactly the definitions for which TryGetItemId returns Some, so
                // item-related jobs and jobs with an ItemId line up.
                return job.JobDefinition is MetadataJob or GeneratePosterThumbnailJob or GenerateThumbnailsJob
                    or ImageEmbeddingJob;
            }
        }

        public bool IsStorageRelatedJob
        {
            get
            {
                // Extends the item-related set with scan and add-or-update jobs, which carry a
                // storage but no item.
                return job.JobDefinition is ScanJob or AddOrUpdateItemsJob or MetadataJob or GeneratePosterThumbnailJob
                    or GenerateThumbnailsJob or ImageEmbeddingJob;
            }
        }
    }

    /// <summary>
    /// Single-storage definitions yield one StorageId, an image embedding job yields its whole
    /// StorageIds collection, and any other definition yields an empty sequence.
    /// </summary>
    public static IEnumerable<StorageId> GetRelatedStorageIds(this IJob job)
    {
        return job.JobDefinition switch
        {
            ScanJob scanJob => [scanJob.StorageId],
            AddOrUpdateItemsJob addOrUpdateItemsJob => [addOrUpdateItemsJob.StorageId],
            MetadataJob metadataJob => [metadataJob.StorageId],
            GeneratePosterThumbnailJob generatePosterThumbnailJob => [generatePosterThumbnailJob.StorageId],
            GenerateThumbnailsJob generateThumbnailsJob => [generateThumbnailsJob.StorageId],
            ImageEmbeddingJob imageEmbeddingJob => imageEmbeddingJob.StorageIds,
            _ => []
        };
    }

    /// <summary>
    /// Scan, add-or-update and any other definition without an item give None.
    /// </summary>
    public static Option<ItemId> TryGetItemId(this IJob job)
    {
        return job.JobDefinition switch
        {
            MetadataJob metadataJob => Option.Some(metadataJob.ItemId),
            GeneratePosterThumbnailJob generatePosterThumbnailJob => Option.Some(generatePosterThumbnailJob.ItemId),
            GenerateThumbnailsJob generateThumbnailsJob => Option.Some(generateThumbnailsJob.ItemId),
            ImageEmbeddingJob imageEmbeddingJob => Option.Some(imageEmbeddingJob.ItemId),
            _ => Option.None<ItemId>()
        };
    }

    public static IEnumerable<IJob> GetActiveJobs(this IEnumerable<IJob> jobs)
    {
        return jobs.Where(job => job.IsActive);
    }

    public static IEnumerable<IJob> GetItemRelatedJobs(this IEnumerable<IJob> jobs)
    {
        return jobs.Where(job => job.IsItemRelatedJob);
    }

    public static IEnumerable<ItemId> GetItemIdsForItemRelatedActiveJobs(this IEnumerable<IJob> jobs)
    {
        // Narrows to active jobs first, then to item-related ones, then keeps only their ItemIds.
        return jobs.GetActiveJobs().GetItemIdsForItemRelatedJobs();
    }

    public static IEnumerable<ItemId> GetItemIdsForExportPdfReportRelatedActiveJobs(this IEnumerable<IJob> jobs)
    {
        // Only metadata and thumbnail-generation jobs count here; poster thumbnail and image
        // embedding jobs are left out even though they also carry an item.
        return jobs.GetActiveJobs()
                   .Where(job => job.JobDefinition is MetadataJob or GenerateThumbnailsJob)
                   .SelectMany(job =>
                   {
                       // Turning the Option into a zero- or one-element array lets SelectMany drop
                       // jobs without an item instead of yielding a placeholder.
                       if (job.TryGetItemId() is Some<ItemId>(var id))
                           return new[] { id };
                       return [];
                   });
    }

    public static IEnumerable<ItemId> GetItemIdsForItemRelatedJobs(this IEnumerable<IJob> jobs)
    {
        return jobs.GetItemRelatedJobs().SelectMany(job =>
        {
            if (job.TryGetItemId() is Some<ItemId>(var id))
                return new[] { id };
            return [];
        });
    }

    public static Option<JobIdentifier> TryGetJobIdentifierForItem<TJobDefinition>(this IEnumerable<IJob> jobs,
        ItemId itemId)
        where TJobDefinition : class, IJobDefinition
    {
        // Both the definition type and the item must match: with TJobDefinition as MetadataJob and
        // item 7, a GenerateThumbnailsJob for item 7 is skipped, and only the first MetadataJob
        // for item 7 is returned if several exist.
        var job = jobs.FirstOrDefault(job =>
                          job.JobDefinition is TJobDefinition
                          && job.TryGetItemId() is Some<ItemId>(var id)
                          && id == itemId);

        if (job is null) return Option.None<JobIdentifier>();

        return Option.Some(job.Identifier);
    }

    public static Option<IJob> TryGetFirstJob<TJobDefinition>(this IEnumerable<IJob> jobs)
        where TJobDefinition : class, IJobDefinition
    {
        return Option.Some(jobs.FirstOrDefault(job =>
            job.JobDefinition is TJobDefinition));
    }

    public static IEnumerable<IJob> GetStorageRelatedJobsExcludingImageEmbedding(this IEnumerable<IJob> jobs,
        StorageId storageId)
    {
        // The switch has no ImageEmbeddingJob arm because those jobs are removed before it runs;
        // since they can span several storages, callers handle them separately.
        return jobs.Where(job => job.JobDefinition is not ImageEmbeddingJob && job.IsStorageRelatedJob
                                 && job.JobDefinition switch
                                 {
                                     ScanJob scanJob => scanJob.StorageId == storageId,
                                     AddOrUpdateItemsJob addOrUpdateItemsJob =>
                                         addOrUpdateItemsJob.StorageId == storageId,
                                     MetadataJob metadataJob => metadataJob.StorageId == storageId,
                                     GeneratePosterThumbnailJob generatePosterThumbnailJob =>
                                         generatePosterThumbnailJob.StorageId == storageId,
                                     GenerateThumbnailsJob generateThumbnailsJob =>
                                         generateThumbnailsJob.StorageId == storageId,
                                     _ => false
                                 });
    }

    public static Option<IJob> GetActiveDownloadSigLip2ModelJob(this IJobManager jobManager)
    {
        return Option.Some(jobManager.GetAllJobs().GetActiveJobs()
                                     .FirstOrDefault(job => job.JobDefinition is DownloadSigLip2ModelJob));
    }

    extension(IJobManager jobManager)
    {
        public bool HasActiveDownloadSigLip2ModelJob
        {
            get
            {
                return jobManager.GetActiveDownloadSigLip2ModelJob() is Some<IJob>;
            }
        }

        public bool HasActiveJobs
        {
            get
            {
                return jobManager.GetAllJobs().GetActiveJobs().Any();
            }
        }
    }

    public static bool HasActiveJobsForStorage(this IJobManager jobManager, StorageId storageId)
    {
        // Image embedding jobs are ignored here even when their StorageIds include the storage, so
        // only single-storage jobs decide the result.
        return jobManager.GetAllJobs().GetActiveJobs().Where(job => job.JobDefinition is not ImageEmbeddingJob)
                         .Any(job => job.GetRelatedStorageIds().Contains(storageId));
    }

    extension(IJobManager jobManager)
    {
        // True for any active scan or add-or-update job, whatever storage it targets.
        public bool HasActiveScanOrAddOrUpdateItemsJobs
        {
            get
            {
                return jobManager.GetAllJobs().GetActiveJobs().Any(job =>
                    job.JobDefinition is ScanJob or AddOrUpdateItemsJob);
            }
        }
    }

    /// <summary>
    ///     Gets all active, cancellable jobs that are directly related to a storage.
    /// </summary>
    /// <param name="jobManager">
    ///     The <see cref="IJobManager" />
    /// </param>
    /// <param name="storageId">
    ///     The <see cref="StorageId" />
    /// </param>
    public static List<IJob> GetActiveCancellableJobsForStorage(this IJobManager jobManager, StorageId storageId)
    {
        // GetAllJobs is called once, but this lazy sequence is enumerated twice, once for each
        // AddRange below.
        var activeJobs = jobManager.GetAllJobs().GetActiveJobs();

        var directlyRelatedJobs = new List<IJob>();
        directlyRelatedJobs.AddRange(activeJobs.GetStorageRelatedJobsExcludingImageEmbedding(storageId));

        // Unlike the disconnect variant, image embedding jobs are matched by their own StorageIds
        // and in any active state.
        directlyRelatedJobs.AddRange(activeJobs.Where(job =>
            job.JobDefinition is ImageEmbeddingJob imageEmbeddingJob
            && imageEmbeddingJob.StorageIds.Contains(storageId)));

        return directlyRelatedJobs;
    }

    /// <summary>
    ///     Gets all active, cancellable jobs related to a storage, including transitive ImageEmbeddingJob dependencies.
    ///     Used when disconnecting a storage.
    /// </summary>
    public static List<IJob> GetActiveCancellableJobsForStorageDisconnect(this IJobManager jobManager,
        StorageId storageId)
    {
        var activeJobs = jobManager.GetAllJobs().GetActiveJobs();

        // ToList materializes the directly related jobs so the identifier set and the returned
        // list come from the same single enumeration.
        var directlyRelatedJobs =
            activeJobs.GetStorageRelatedJobsExcludingImageEmbedding(storageId).ToList();

        var directlyRelatedJobIdentifiers =
            directlyRelatedJobs.Select(job => job.Identifier).ToHashSet();

        // Only waiting embedding jobs that depend on a directly related job are added, and their
        // StorageIds are not checked; an embedding job for this storage without such a dependency
        // is left out, and queued or running embedding jobs are not included.
        var relatedImageEmbeddingJobs = activeJobs.Where(job =>
            job is WaitingJob &&
            job.JobDefinition is ImageEmbeddingJob &&
            job.Dependencies.Any(directlyRelatedJobIdentifiers.Contains));

        var relatedJobs = new List<IJob>();
        // Directly related jobs come first in the result, followed by the dependent embedding
        // jobs.
        relatedJobs.AddRange(directlyRelatedJobs);
        relatedJobs.AddRange(relatedImageEmbeddingJobs);

        return relatedJobs;
    }

    public static IEnumerable<ItemId> GetItemIdsForItemRelatedActiveJobs(this IJobManager jobManager)
    {
        // Same filtering as the sequence overload, applied to every job the manager reports.
        return jobManager.GetAllJobs().GetItemIdsForItemRelatedActiveJobs();
    }

    public static IEnumerable<ItemId> GetItemIdsForExportPdfReportRelatedActiveJobs(this IJobManager jobManager)
    {
        return jobManager.GetAllJobs().GetItemIdsForExportPdfReportRelatedActiveJobs();
    }
}
