/*
 * Queues the per-item processing jobs that are missing for a batch of items and wires their
 * dependencies so that each job waits for the jobs it builds on. Active jobs are first indexed by
 * job type and item, so an item that already has a running job of a given type reuses that job's
 * identifier instead of getting a duplicate. New jobs are collected across the whole batch and
 * handed to the job manager in a single call at the end.
 */
using System.Runtime.CompilerServices;
using BusinessLogic.Extensions;
using BusinessLogic.Interfaces;
using BusinessLogic.RequiredDownloads;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using static Domain.Behaviours.ItemModelExtensions;
using static Domain.Behaviours.StorageItemModelExtensions;
using static FenleNex.Win.SharedDependencies.Utilities.Option.OptionExtensions;

namespace BusinessLogic.Jobs;

public sealed class ItemJobsService : IItemJobsService
{
    private readonly IJobManager _jobManager;
    private readonly MetadataJobFactory _metadataJobFactory;
    private readonly GeneratePosterThumbnailJobFactory _generatePosterThumbnailJobFactory;
    private readonly GenerateThumbnailsJobFactory _generateThumbnailsJobFactory;
    private readonly ImageEmbeddingJobFactory _imageEmbeddingJobFactory;
    private readonly IRequiredDownloadInfo _requiredDownloadInfo;
    
    public ItemJobsService(
        IJobManager jobManager, 
        MetadataJobFactory metadataJobFactory,
        GeneratePosterThumbnailJobFactory generatePosterThumbnailJobFactory, 
        GenerateThumbnailsJobFactory generateThumbnailsJobFactory,
        ImageEmbeddingJobFactory imageEmbeddingJobFactory,
        [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo)
    {
        _jobManager = jobManager;
        _metadataJobFactory = metadataJobFactory;
        _generatePosterThumbnailJobFactory = generatePosterThumbnailJobFactory;
        _generateThumbnailsJobFactory = generateThumbnailsJobFactory;
        _imageEmbeddingJobFactory = imageEmbeddingJobFactory;
        _requiredDownloadInfo = sigLip2RequiredDownloadInfo;
    }
    
    public async Task EnsureJobs(
        StorageId storageId,
        StorageRoot storageRoot,
        SettingsSnapshot settingsSnapshot,
        IEnumerable<ItemModel> itemModels,
        CancellationToken cancellationToken = default)
    {
        var downloadSigLip2ModelJobId = _jobManager
            .GetActiveDownloadSigLip2ModelJob()
            .Map(downloadSigLip2ModelJob => downloadSigLip2ModelJob.Identifier);
        
        // Image embedding jobs are only scheduled when the SigLip2 model files are present or an
        // active download job exists, so embeddings never wait on a download that nobody started.
        var isSigLip2ModelAvailableOrDownloading = _requiredDownloadInfo.IsAllFilesAvailable || downloadSigLip2ModelJobId is Some<JobIdentifier>;

        // Jobs with no item id are dropped by Choose, so this index only holds item jobs;
        // EnsureJob later adds the jobs it creates here too.
        var activeJobs = _jobManager
            .GetAllJobs()
            .GetActiveJobs()
            .Select(job => job
                .TryGetItemId()
                .Map(itemId => (Job: (job.JobType, itemId), job.Identifier)))
            .Choose()
            .ToDictionary(activeJob => activeJob.Job, activeJob => activeJob.Identifier);

        var jobsToAdd = new List<IJobDefinition>();
        
        foreach (var itemModel in itemModels)
        {
            // Cancelling inside the loop throws before AddJobs runs, so no job from this batch is
            // queued.
            cancellationToken.ThrowIfCancellationRequested();
            
            // Items whose platform path cannot be built get no jobs at all.
            if (itemModel.TryCreatePlatformPath(storageId, storageRoot) is not Some<PlatformPath>(var platformPath))
                continue;

            var thumbnailDependencies = new List<JobIdentifier>();
            
            // The poster job's factory runs inside EnsureJob, before the reassignment, so it sees
            // only the metadata id; with both jobs allowed, the poster job depends on [metadata],
            // and the list then becomes [metadata, poster].
            if (itemModel.CanAddMetadataJob())
                thumbnailDependencies = [..thumbnailDependencies,
                    EnsureJob<MetadataJob>(itemModel.Id, activeJobs, jobsToAdd, () =>
                        _metadataJobFactory(storageId, itemModel.Id, itemModel.Identifier, platformPath))];

            if (itemModel.CanAddPosterThumbnailJob())
                thumbnailDependencies = [..thumbnailDependencies,
                    EnsureJob<GeneratePosterThumbnailJob>(itemModel.Id, activeJobs, jobsToAdd, () =>
                        _generatePosterThumbnailJobFactory(storageId, itemModel.Id, itemModel.Identifier, platformPath,
                            settingsSnapshot.ThumbnailOffset, settingsSnapshot.ThumbnailSize,
                            thumbnailDependencies.ToArray()))];

            // This is a copy, so adding the thumbnails or download id does not change the
            // dependencies already passed to the thumbnail jobs.
            var imageEmbeddingDependencies = thumbnailDependencies.ToList();
            // The thumbnails job depends on every id in the list, e.g. [metadata, poster], and its
            // own id is added only to the embedding dependencies.
            if (itemModel.CanAddThumbnailsJob())
                imageEmbeddingDependencies =
                [
                    ..imageEmbeddingDependencies,
                    EnsureJob<GenerateThumbnailsJob>(itemModel.Id, activeJobs, jobsToAdd, () =>
                        _generateThumbnailsJobFactory(storageId, itemModel.Id, itemModel.Identifier, platformPath,
                            settingsSnapshot, itemModel.PosterThumbnailIndex, thumbnailDependencies.ToArray()))
                ];

            // The download job is a dependency only while the model files are missing; once they
            // are all present, embeddings start without it.
            if (_requiredDownloadInfo.IsAllFilesAvailable is false)
            {
                if (downloadSigLip2ModelJobId is Some<JobIdentifier>(var downloadJobId))
                    imageEmbeddingDependencies = [..imageEmbeddingDependencies, downloadJobId];
            }

            if (isSigLip2ModelAvailableOrDownloading && itemModel.CanAddImageEmbeddingJob())
                EnsureJob<ImageEmbeddingJob>(itemModel.Id, activeJobs, jobsToAdd, () =>
                    _imageEmbeddingJobFactory(itemModel.StorageItems.GetStorageIds(), itemModel.Id,
                        itemModel.Identifier,
                        imageEmbeddingDependencies.ToArray()));
        }

        // ConfigureAwait(false) lets the call continue without returning to the caller's context;
        // an empty list is still passed.
        await _jobManager.AddJobs(jobsToAdd).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the id of the job of type TJob for the item, creating it only if none exists, so the
    /// factory and its dependency arrays are only built when needed.
    /// </summary>
    private static JobIdentifier EnsureJob<TJob>(ItemId itemId,
        Dictionary<(Type JobType, ItemId ItemId), JobIdentifier> activeJobs, List<IJobDefinition> jobsToAdd,
        Func<TJob> createJob) where TJob : class, IJobDefinition
    {
        var jobKey = (typeof(TJob), itemId);

        if (activeJobs.TryGetValue(jobKey, out var identifier))
            return identifier;

        var job = createJob();

        // Recording the new job in the index makes a later request for the same type and item in
        // this batch reuse it.
        activeJobs.Add(jobKey, job.Identifier);
        jobsToAdd.Add(job);

        return job.Identifier;
    }
}
