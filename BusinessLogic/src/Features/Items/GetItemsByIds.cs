/*
 * Answers a query for several items by their ids. The handler runs the repository's batch lookup
 * on a thread-pool task, using data access settings taken from AppInfo, and returns the
 * repository's result unchanged. Cancellation passes straight through without logging. Any other
 * failure is logged with its message and then rethrown, so callers still see the original
 * exception.
 */
using DataAccess.Repositories;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System;
using System.Collections.Generic;

namespace BusinessLogic.Features.Items
{
    public sealed record GetItemsByIdsQuery(
        IEnumerable<ItemId> ItemIds) : IQuery<IEnumerable<ItemModel>>;

    public sealed class GetItemsByIdsQueryHandler
        : IQueryHandler<GetItemsByIdsQuery, IEnumerable<ItemModel>>
    {
        private readonly IItemRepository _itemRepository;
        private readonly ILogger<GetItemsByIdsQueryHandler> _logger;

        public GetItemsByIdsQueryHandler(
            IItemRepository itemRepository,
            ILogger<GetItemsByIdsQueryHandler> logger)
        {
            _itemRepository = itemRepository;
            _logger = logger;
        }

        public async Task<IEnumerable<ItemModel>> Handle(GetItemsByIdsQuery query,
            CancellationToken cancellationToken = default)
        {
            var itemIds = query.ItemIds;

            try
            {
                // Because the token is passed to Task.Run, a token that is already cancelled
                // cancels the task before the lookup starts; the same token also reaches the
                // repository.
                return await Task.Run(async () =>
                {
                    return await _itemRepository.GetItemsByIdsAsync(
                        dataAccessSettings: AppInfo.GetDataAccessSettings(),
                        itemIds,
                        cancellationToken);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError("Exception occurred in Handle: " + exception.Message);
                throw;
            }
        }
    }
}
