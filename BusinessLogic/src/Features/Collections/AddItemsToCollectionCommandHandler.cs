/*
 * Adds items to a collection by running the repository call on the thread pool with the app's data
 * access settings, and returns the collection model the repository produces. Cancellation passes
 * straight through, while any other failure is logged by its message and rethrown.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;

namespace BusinessLogic.Features.Collections;

public sealed class AddItemsToCollectionCommandHandler(ICollectionRepository collectionRepository, ILogger<AddItemsToCollectionCommandHandler> logger) : ICommandHandler<AddItemsToCollectionCommand, CollectionModel>
{
  public async Task<CollectionModel> Handle(AddItemsToCollectionCommand command, CancellationToken cancellationToken = default)
  {
    try
    {
      // Task.Run unwraps the repository's task, so the await yields the CollectionModel itself;
      // the token is also handed to Task.Run, which stops the work only if cancellation comes
      // before it starts.
      return await Task.Run(() => collectionRepository.AddItemsToCollectionAsync(AppInfo.GetDataAccessSettings(), command.CollectionId, command.ItemIds, cancellationToken), cancellationToken).ConfigureAwait(false);

    }
    catch (OperationCanceledException)
    {
      // This catch comes before the general one so that cancelled requests are not logged as
      // errors.
      throw;
    }
    catch (Exception ex)
    {
      // Only the message is logged, not the stack trace; the bare throw keeps the original stack
      // for the caller.
      logger.LogError("Exception occurred in Handle: " + ex.Message);
      throw;
    }
  }
}
