/*
 * Defines a command carrying a collection id and a new name. Its handler passes both, with the
 * application's data access settings, to the collection repository and returns the collection
 * model the repository produces.
 */
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;

namespace BusinessLogic.Features.Collections;

public sealed record RenameCollectionCommand(
    CollectionId CollectionId,
    string Name) : ICommand<CollectionModel>;

public sealed class RenameCollectionCommandHandler(
    ICollectionRepository collectionRepository,
    ILogger<RenameCollectionCommandHandler> logger) : ICommandHandler<RenameCollectionCommand, CollectionModel>
{
    private readonly ICollectionRepository _collectionRepository = collectionRepository;
    private readonly ILogger<RenameCollectionCommandHandler> _logger = logger;

    public async Task<CollectionModel> Handle(
        RenameCollectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try {
            // The name is forwarded as given, with no validation at this level. The token is
            // passed both to Task.Run and to the repository call.
            return await Task.Run(
                () => _collectionRepository.RenameCollectionAsync(
                    Domain.Constants.AppInfo.GetDataAccessSettings(),
                    command.CollectionId,
                    command.Name,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            // Cancellation propagates unlogged, keeping it apart from real failures.
            throw;
        }
        catch (Exception ex) {
            // The error is logged by message only and then rethrown, so callers still receive the
            // original exception.
            _logger.LogError("Exception occurred in Handle: " + ex.Message);
            throw;
        }
    }
}
