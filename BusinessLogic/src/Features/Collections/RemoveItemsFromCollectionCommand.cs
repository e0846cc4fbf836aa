/*
 * Defines a command carrying a collection id and the item ids to remove. Its handler passes these,
 * together with the application's data access settings, to the collection repository, which
 * removes the items and returns the resulting collection model.
 */
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record RemoveItemsFromCollectionCommand(
    CollectionId CollectionId,
    IEnumerable<ItemId> ItemIds) : ICommand<CollectionModel>;

public sealed class RemoveItemsFromCollectionCommandHandler(
    ICollectionRepository collectionRepository,
    ILogger<RemoveItemsFromCollectionCommandHandler> logger) : ICommandHandler<RemoveItemsFromCollectionCommand, CollectionModel>
{
    private readonly ICollectionRepository _collectionRepository = collectionRepository;
    private readonly ILogger<RemoveItemsFromCollectionCommandHandler> _logger = logger;

    public async Task<CollectionModel> Handle(
        RemoveItemsFromCollectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try {
            // The repository call runs on the thread pool. The token goes both to Task.Run, which
            // skips starting if cancellation was already requested, and to the repository call
            // itself.
            return await Task.Run(
                () => _collectionRepository.RemoveItemsFromCollectionAsync(
                    Domain.Constants.AppInfo.GetDataAccessSettings(),
                    command.CollectionId,
                    command.ItemIds,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            // Cancellation is rethrown without logging, so it is not reported as an error.
            throw;
        }
        catch (Exception ex) {
            // Any other failure is logged with its message only and then rethrown, so the caller
            // still observes the exception.
            _logger.LogError("Exception occurred in Handle: " + ex.Message);
            throw;
        }
    }
}
