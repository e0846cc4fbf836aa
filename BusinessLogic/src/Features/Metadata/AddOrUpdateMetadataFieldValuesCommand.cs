/*
 * Adds or updates the metadata field values of one item. The handler hands the item id and the
 * values to the repository registered under the Custom key, on a thread-pool task with settings
 * read from AppInfo, and returns whatever collection the repository produces. Cancellation is
 * rethrown untouched, while other exceptions are logged by message and rethrown.
 */
using System.Collections.Generic;
using DataAccess.Repositories;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using System;

namespace BusinessLogic.Features.Metadata
{
    /// <summary>
    /// MetadataFieldValues is passed through as given, so an empty sequence or one with duplicates
    /// reaches the repository without any check here.
    /// </summary>
    public sealed record AddOrUpdateMetadataFieldValuesCommand(
        ItemId ItemId,
        IEnumerable<MetadataFieldValueModel> MetadataFieldValues) : ICommand<IEnumerable<MetadataFieldValueModel>>;

    public sealed class AddOrUpdateMetadataFieldValuesCommandHandler
        : ICommandHandler<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<MetadataFieldValueModel>>
    {
        private readonly IMetadataFieldValueRepository _metadataFieldValueRepository;
        private readonly ILogger<AddOrUpdateMetadataFieldValuesCommandHandler> _logger;

        /// <summary>
        /// The keyed attribute selects the repository registered under the Custom key, so that
        /// registration must exist in the container.
        /// </summary>
        public AddOrUpdateMetadataFieldValuesCommandHandler(
            [FromKeyedServices(MetadataFieldValueRepositoryKey.Custom)]
            IMetadataFieldValueRepository metadataFieldValueRepository,
            ILogger<AddOrUpdateMetadataFieldValuesCommandHandler> logger)
        {
            _metadataFieldValueRepository = metadataFieldValueRepository;
            _logger = logger;
        }

        public async Task<IEnumerable<MetadataFieldValueModel>> Handle(AddOrUpdateMetadataFieldValuesCommand command,
            CancellationToken cancellationToken = default)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    return await _metadataFieldValueRepository.AddOrUpdateMetadataFieldValuesAsync(
                        dataAccessSettings: AppInfo.GetDataAccessSettings(),
                        itemId: command.ItemId,
                        metadataFieldValueModels: command.MetadataFieldValues,
                        cancellationToken);
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // This catch sits before the general one so that cancellation propagates without
                // being written to the error log.
                throw;
            }
            catch (Exception exception)
            {
                // Only the message is logged, not the stack trace; the bare throw below keeps the
                // original stack for the caller.
                _logger.LogError("Exception occurred in Handle: " + exception.Message);
                throw;
            }
        }
    }
}
