/*
 * Saves a batch of items through the repository's add-or-update call on a thread-pool task and
 * returns what the repository returns, logging and rethrowing failures other than cancellation.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Features.Items;

public sealed class UpdateItemsCommandHandler(IItemRepository itemRepository, ILogger<UpdateItemsCommandHandler> logger) : ICommandHandler<UpdateItemsCommand, IEnumerable<ItemModel>>
{
    private readonly IItemRepository _itemRepository = itemRepository;

    private readonly ILogger<UpdateItemsCommandHandler> _logger = logger;

    public async Task<IEnumerable<ItemModel>> Handle(UpdateItemsCommand command, CancellationToken cancellationToken = default)
    {
        // The sequence is passed on as is; if it is lazy, the repository enumerates it inside the
        // background task.
        IEnumerable<ItemModel> itemModels = command.Items;

        try
        {
            // Task.Run keeps the repository work off the caller's thread; passing the token means
            // an already-cancelled request never starts the lambda.
            return await Task.Run(async () =>
            {
                return await _itemRepository.AddOrUpdateItemsAsync(AppInfo.GetDataAccessSettings(), itemModels, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without logging so it is not reported as an error.
            throw;
        }
        catch (Exception ex)
        {
            // Only the message is logged; the original exception is rethrown below with its stack
            // intact.
            _logger.LogError("Exception occurred in Handle: " + ex.Message);
            throw;
        }
    }
}
