/*
 * Brings the application up in a fixed order: feature flags, the data store and vector collection,
 * app migrations for the current version, the storage service, and then volume-change
 * notifications. It then deals with the image-text embedding model. If the model's files are
 * present, the model is preloaded in the background. If they are missing but the download was
 * accepted and no download job is active, a download job is queued. Only migration and database
 * version failures are logged here; both are rethrown, and any other exception propagates
 * unlogged.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.RequiredDownloads;
using Domain.Constants;
using Domain.Exceptions;
using Domain.Interfaces.Repositories;
using ImageTextEmbeddings;
using Microsoft.Extensions.DependencyInjection;
using FenleNex.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.Extensions;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;
using Microsoft.Extensions.Logging;
using Settings;
using Option = FenleNex.Win.SharedDependencies.Utilities.Option.Option;

namespace BusinessLogic.Features.Initialize;

public sealed class InitializeCommandHandler(IDataAccessService dataAccessService,
                                              IEmbeddingRepository embeddingRepository,
                                              IPostHogService postHogService,
                                              IAppMigrationSevice appMigrationRunner,
                                              IJobManager jobManager,
                                              DownloadSigLip2ModelJobFactory downloadSigLip2ModelJobFactory,
                                              [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo,
                                              ISettings settings,
                                              IStorageService storageService,
                                              IVolumeChangedNotifier volumeChangedNotifier,
                                              SharedResource<IImageTextEmbeddingModel> imageTextEmbeddingModel,
                                              ILogger<InitializeCommandHandler> logger) : ICommandHandler<InitializeCommand>
{
  public async Task Handle(InitializeCommand command, CancellationToken cancellationToken = default)
  {
    try
    {
      await postHogService.InitializeFeatureFlagAsync()
        .ConfigureAwait(false);

      // Both setup calls run on the thread pool one after the other, so the vector collection
      // check starts only once data access is initialized.
      await Task.Run(async () =>
      {
        await dataAccessService.InitializeDataAccessAsync(AppInfo.GetDataAccessSettings(), cancellationToken);
        await embeddingRepository.EnsureCollectionExistsAsync(AppInfo.GetVectorStoreSettings(), cancellationToken);
      }, cancellationToken).ConfigureAwait(false);


      // Migrations run only after the data store and vector collection are ready, and they receive
      // the current application version.
      await appMigrationRunner.RunAsync(AppInfo.ApplicationVersion, cancellationToken).ConfigureAwait(false);


      await storageService.InitializeAsync(cancellationToken)
        .ConfigureAwait(false);

      // The notifier is started only after storage initialization has completed.
      volumeChangedNotifier.Initialize();



      /* Model load*/
      Option<JobIdentifier> activeDownloadSigLip2ModelJobIdentifierOption = jobManager.GetActiveDownloadSigLip2ModelJob()
        .Map(downloadSigLip2ModelJob => downloadSigLip2ModelJob.Identifier);

      // Files on disk take priority: when they are all available, no download job is queued,
      // whatever the active-job check found.
      if (sigLip2RequiredDownloadInfo.IsAllFilesAvailable)
      {
        // Acquiring a lease and releasing it straight away is the whole preload; the task is not
        // awaited, so Handle can return before it finishes.
        _ = Task.Run(() =>
        {
          // Catching here keeps a failed preload from going unobserved in the background task; it
          // only logs a warning.
          try
          {
            using SharedResourceLease<IImageTextEmbeddingModel> _ = imageTextEmbeddingModel.Acquire();
          }
          catch (Exception ex)
          {
            logger.LogWarning(ex, "Could not preload the embedding model; it will be loaded on demand");
          }
        }, cancellationToken);
      }
      else if (settings.HasAcceptedImageTextEmbeddingsModelDownload && activeDownloadSigLip2ModelJobIdentifierOption is None<JobIdentifier>)
      {
        // Reached only when files are missing, the user has accepted the download and no download
        // job is active, which avoids queuing a second download.
        DownloadSigLip2ModelJob downloadSigLip2ModelJob = downloadSigLip2ModelJobFactory();
        activeDownloadSigLip2ModelJobIdentifierOption = Option.Some(await jobManager.AddJob(downloadSigLip2ModelJob).ConfigureAwait(false));
      }
    }
    catch (AppMigrationException ex)
    {
      // Logged with the exception details, then rethrown so the caller sees startup fail.
      logger.LogError(ex, "Error during app migration");
      throw;
    }
    catch (IncompatibleDatabaseVersionException)
    {
      // Logged without the exception object, then rethrown.
      logger.LogError("Incompatible version of database");
      throw;
    }
  }
}
