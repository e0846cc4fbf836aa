/*
 * Deletes the given tags from an item through the repository, running the call on the thread pool
 * with settings read from AppInfo at call time. Cancellation is rethrown without logging; other
 * exceptions are logged by message only, then rethrown with their original stack.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;

namespace BusinessLogic.Features.Tags;

public sealed class DeleteItemTagsCommandHandler(IItemTagRepository itemTagRepository, ILogger<DeleteItemTagsCommandHandler> logger) : ICommandHandler<DeleteItemTagsCommand>
{
    private readonly IItemTagRepository _itemTagRepository = itemTagRepository;

    private readonly ILogger<DeleteItemTagsCommandHandler> _logger = logger;

    public async Task Handle(DeleteItemTagsCommand command, CancellationToken cancellationToken = default)
    {
        var (itemId, itemTagModels) = command;

        try
        {
            // Nothing is returned; awaiting the task just surfaces repository failures to the
            // catch blocks below.
            await Task.Run(
                async () => await this._itemTagRepository.DeleteItemTagsAsync(AppInfo.GetDataAccessSettings(), itemId, itemTagModels, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // cancellation, just rethrow
            throw;
        }
        catch (Exception exception)
        {
            this._logger.LogError("Exception occurred in {MethodName}: {ExceptionMessage}", nameof(Handle), exception.Message);

            throw;
        }
    }
}
