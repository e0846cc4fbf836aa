/*
 * Shuts down background work in two guarded stages: it first cancels every job in the job manager,
 * then stops the volume-change notifier and the storage service. Each stage catches and logs its
 * own exceptions, so a failure in the first stage still lets the second run, and Handle does not
 * throw from either stage.
 */
using BusinessLogic.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using Microsoft.Extensions.Logging;

namespace BusinessLogic.Features.Deinitialize;

public sealed class DeinitializeCommandHandler(IJobManager jobManager, IStorageService storageService, IVolumeChangedNotifier volumeChangedNotifier, ILogger<DeinitializeCommandHandler> logger) : ICommandHandler<DeinitializeCommand>
{
  public async Task Handle(DeinitializeCommand command, CancellationToken cancellationToken = default)
  {
    try
    {
      await jobManager.CancelAllJobsAsync().ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error cancelling jobs during deinitialization");
    }

    try
    {
      // Both calls share one try block, so if the notifier throws, storage deinitialization is
      // skipped.
      volumeChangedNotifier.Deinitialize();
      storageService.Deinitialize();
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Error stopping storage change detection during deinitialization");
    }

  }
}
