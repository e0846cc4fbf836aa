/*
 * Handles the add-or-update tags command by running the repository write on the thread pool with
 * the data-access settings read at call time, and returns the repository's resulting tag models.
 * Cancellation propagates without logging, while any other failure is logged by its message and
 * then rethrown.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using Microsoft.Extensions.Logging;
using Domain.Models;

namespace BusinessLogic.Features.Tags;

public sealed class AddOrUpdateItemTagsCommandHandler(IItemTagRepository itemTagRepository, ILogger<AddOrUpdateItemTagsCommandHandler> logger) : ICommandHandler<AddOrUpdateItemTagsCommand, IEnumerable<ItemTagModel>>
{
    private readonly IItemTagRepository _itemTagRepository = itemTagRepository;

    private readonly ILogger<AddOrUpdateItemTagsCommandHandler> _logger = logger;

    public async Task<IEnumerable<ItemTagModel>> Handle(AddOrUpdateItemTagsCommand command, CancellationToken cancellationToken = default)
    {
        var (itemId, itemTagModels) = command;

        try
        {
            // The token also goes to Task.Run, so a request that is already cancelled never starts
            // the repository call; ConfigureAwait(false) avoids resuming on the caller's context.
            return await Task.Run(
                async () => await this._itemTagRepository.AddOrUpdateItemTagsAsync(AppInfo.GetDataAccessSettings(), itemId, itemTagModels, cancellationToken),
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
