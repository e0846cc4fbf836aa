/*
 * Loads the items belonging to a set of storages by passing the storages' ids to the item
 * repository inside a thread-pool task. Cancellation reaches the caller unchanged. Any other
 * exception is logged and then rethrown.
 */
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System.Collections.Generic;
using static Domain.Constants.AppInfo;

namespace BusinessLogic.Features.Items;

public sealed record GetItemsForStoragesQuery(IEnumerable<StorageModel> StorageModels) : IQuery<IEnumerable<ItemModel>>;

public sealed class GetItemsForStoragesQueryHandler(IItemRepository itemRepository, ILogger<GetItemsForStoragesQueryHandler> logger) : IQueryHandler<GetItemsForStoragesQuery, IEnumerable<ItemModel>>
{
    private readonly IItemRepository _itemRepository = itemRepository;
    private readonly ILogger<GetItemsForStoragesQueryHandler> _logger = logger;

    public async Task<IEnumerable<ItemModel>> Handle(GetItemsForStoragesQuery query, CancellationToken cancellationToken = default)
    {
        var storageModels = query.StorageModels;
        try
        {
            return await Task.Run(async () =>
            {
                // The Select is lazy, so the ids are only read when the repository enumerates
                // them. An empty storage list gives an empty id sequence.
                return await _itemRepository.GetItemsAsync(GetDataAccessSettings(), storageModels.Select(storageModel => storageModel.Id), cancellationToken);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so that it is not logged as an
            // error.
            throw;
        }
        catch (Exception exception)
        {
            // Only the exception message is logged, not the stack trace. The bare throw keeps the
            // original stack for the caller.
            _logger.LogError("Exception occurred in Handle: " + exception.Message);
            throw;
        }
    }
}
