/*
 * Removes the values one item holds for a given set of metadata fields. The handler passes the
 * item id and the field models to the Custom-keyed repository on a thread-pool task, with settings
 * read from AppInfo at call time. It returns no result, so completion of the task means the
 * repository call finished. Cancellation is rethrown untouched, and other exceptions are logged by
 * message and rethrown.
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
    /// Carries field models rather than value models, because the repository call below is keyed by
    /// item and field.
    /// </summary>
    public sealed record DeleteMetadataFieldValuesCommand(
        ItemId ItemId,
        IEnumerable<MetadataFieldModel> MetadataFields) : ICommand;

    public sealed class DeleteMetadataFieldValuesCommandHandler
        : ICommandHandler<DeleteMetadataFieldValuesCommand>
    {
        private readonly IMetadataFieldValueRepository _metadataFieldValueRepository;
        private readonly ILogger<DeleteMetadataFieldValuesCommandHandler> _logger;

        /// <summary>
        /// The keyed attribute selects the repository registered under the Custom key, so that
        /// registration must exist in the container.
        /// </summary>
        public DeleteMetadataFieldValuesCommandHandler(
            [FromKeyedServices(MetadataFieldValueRepositoryKey.Custom)]
            IMetadataFieldValueRepository metadataFieldValueRepository,
            ILogger<DeleteMetadataFieldValuesCommandHandler> logger)
        {
            _metadataFieldValueRepository = metadataFieldValueRepository;
            _logger = logger;
        }

        public async Task Handle(DeleteMetadataFieldValuesCommand command,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The task is awaited so that repository exceptions surface here and reach the
                // catch blocks.
                await Task.Run(async () =>
                {
                    await _metadataFieldValueRepository.DeleteMetadataFieldValuesForMetadataFieldsAsync(
                        dataAccessSettings: AppInfo.GetDataAccessSettings(),
                        itemId: command.ItemId,
                        metadataFieldModels: command.MetadataFields,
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
