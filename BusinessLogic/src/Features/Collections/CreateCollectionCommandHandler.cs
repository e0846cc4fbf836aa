/*
 * Creates a collection from the command's name by calling the repository on the thread pool with
 * the app's data access settings, then returns the model the repository gives back. Cancellation
 * is rethrown as is, and other exceptions are logged by message and rethrown.
 */
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;

namespace BusinessLogic.Features.Collections;

public sealed class CreateCollectionCommandHandler(ICollectionRepository collectionRepository, ILogger<CreateCollectionCommandHandler> logger) : ICommandHandler<CreateCollectionCommand, CollectionModel>
{
  public async Task<CollectionModel> Handle(CreateCollectionCommand command, CancellationToken cancellationToken = default)
  {
    try
    {
      return await Task.Run(() => collectionRepository.AddCollectionAsync(AppInfo.GetDataAccessSettings(), command.Name, cancellationToken), cancellationToken).ConfigureAwait(false);

    }
    catch (OperationCanceledException)
    {
      // Kept apart from the general catch so cancellation is not logged.
      throw;
    }
    catch (Exception ex)
    {
      // The bare throw keeps the original stack trace for the caller.
      logger.LogError("Exception occurred in Handle: " + ex.Message);
      throw;
    }
  }
}
