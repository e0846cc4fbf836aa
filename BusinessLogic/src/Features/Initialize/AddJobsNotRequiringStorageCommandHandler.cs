/*
 * Queues an image-embedding job for each item that can still take one, but only when the user has
 * accepted the image-text model download and the SigLip2 files are either present or being fetched
 * by an active download job. The handler reads the active download job once, loads candidate items
 * from the repository, skips items that cannot take the job or already have one active, and builds
 * one job definition per remaining item. When the model files are missing, every new job depends
 * on the download job so it waits for it. All definitions go to the job manager in one batch, and
 * any exception is logged, not rethrown.
 */
using BusinessLogic.Extensions;
using BusinessLogic.Jobs;
using BusinessLogic.RequiredDownloads;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Features.Initialize;

public sealed class AddJobsNotRequiringStorageCommandHandler(IItemRepository itemRepository,
    IJobManager jobManager,
    ImageEmbeddingJobFactory imageEmbeddingJobFactory,
    [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo,
    ISettings settings,
    ILogger<AddJobsNotRequiringStorageCommandHandler> logger) : ICommandHandler<AddJobsNotRequiringStorageCommand>
{
    private IItemRepository _itemRepository = itemRepository;

    private IJobManager _jobManager = jobManager;

    private ImageEmbeddingJobFactory _imageEmbeddingJobFactory = imageEmbeddingJobFactory;

    private IRequiredDownloadInfo _sigLip2RequiredDownloadInfo = sigLip2RequiredDownloadInfo;

    private ISettings _settings = settings;

    private ILogger<AddJobsNotRequiringStorageCommandHandler> _logger = logger;

    public async Task Handle(AddJobsNotRequiringStorageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            Option<JobIdentifier> activeDownloadSigLip2ModelJobIdentifierOption = _jobManager.GetActiveDownloadSigLip2ModelJob()
            .Map(downloadSigLip2ModelJob => downloadSigLip2ModelJob.Identifier);

            // Because && binds tighter than ||, this returns when (files missing and no download
            // job active) or the download was not accepted; for example, files missing with an
            // active download and acceptance given carries on.
            if (!_sigLip2RequiredDownloadInfo.IsAllFilesAvailable && activeDownloadSigLip2ModelJobIdentifierOption is not Some<JobIdentifier> || !_settings.HasAcceptedImageTextEmbeddingsModelDownload)
            {
                return;
            }

            // Candidate items are filtered by the metadata and image-embedding job kinds.
            var itemModels = await _itemRepository.GetItemsWithProcessedJobsAndUnprocessedJobsAsync(AppInfo.GetDataAccessSettings(), ProcessedItemJobs.MetadataJob, ProcessedItemJobs.ImageEmbeddingJob, cancellationToken).ConfigureAwait(false);

            // A single snapshot of active jobs is taken, and new definitions are only submitted
            // after the loop, so the snapshot stays consistent for every item.
            List<IJob> allActiveJobs = _jobManager.GetAllJobs().GetActiveJobs().ToList();

            List<IJobDefinition> jobDefinitions = [];

            foreach (ItemModel itemModel in itemModels)
            {
                // A Some result means an image-embedding job for this item is already active, so
                // adding another would duplicate it.
                if (!itemModel.CanAddImageEmbeddingJob() || allActiveJobs.TryGetJobIdentifierForItem<ImageEmbeddingJob>(itemModel.Id) is not None<JobIdentifier>)
                {
                    continue;
                }

                List<JobIdentifier> dependencyJobIdentifiers = [];

                // When the files are available the dependency list stays empty and the job need
                // not wait on anything.
                if (!_sigLip2RequiredDownloadInfo.IsAllFilesAvailable)
                {
                    if (activeDownloadSigLip2ModelJobIdentifierOption is Some<JobIdentifier>(JobIdentifier someJobIdentifier))
                    {
                        dependencyJobIdentifiers.Add(someJobIdentifier);
                    }
                }

                IJobDefinition job = _imageEmbeddingJobFactory(itemModel.StorageItems.GetStorageIds(), itemModel.Id, itemModel.Identifier, [.. dependencyJobIdentifiers]);

                jobDefinitions.Add(job);
            }

            // Called even when no definitions were built.
            await _jobManager.AddJobs(jobDefinitions).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding jobs not requiring storage");
        }
    }
}
