/*
 * Deletes one collection by id through the repository, running on the thread pool with the app's
 * data access settings, and returns nothing. Cancellation propagates unlogged, while other
 * failures are logged by message and rethrown.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;
using Domain.Constants;
using Domain.Interfaces.Repositories;

namespace BusinessLogic.Features.Collections;

public sealed class DeleteCollectionCommandHandler(ICollectionRepository collectionRepository, ILogger<DeleteCollectionCommandHandler> logger) : ICommandHandler<DeleteCollectionCommand>
{
  public async Task Handle(DeleteCollectionCommand command, CancellationToken cancellationToken = default)
  {
    try
    {
      // Awaiting the unwrapped task makes repository failures surface inside this try block.
      await Task.Run(() => collectionRepository.DeleteCollectionAsync(AppInfo.GetDataAccessSettings(), command.CollectionId, cancellationToken), cancellationToken).ConfigureAwait(false);

    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception ex)
    {
      logger.LogError("Exception occurred in Handle: " + ex.Message);
      throw;
    }
  }
}
