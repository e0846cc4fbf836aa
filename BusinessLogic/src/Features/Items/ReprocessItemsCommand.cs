/*
 * Resets a batch of items in one storage so they go through processing again. It deletes their
 * default metadata values, saves copies with cleared job state, and deletes their embeddings and
 * thumbnail folders. It then publishes a reset notification and asks the job service to schedule
 * work for the saved models. The order of these steps matters, and any failure after the storage
 * root is found is logged and rethrown.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Notifications.Items;
using BusinessLogic.Services;
using DataAccess.Repositories;
using Domain.Behaviours;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Settings;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using System.Collections.Generic;
using System.IO;
using static Domain.Constants.AppInfo;
using BusinessLogicJobsSettingsSnapshot = BusinessLogic.Jobs.SettingsSnapshot;

namespace BusinessLogic.Features.Items;

public sealed record ReprocessItemsCommand(StorageModel Storage, IReadOnlyCollection<ItemModel> Items) : ICommand;

public sealed class ReprocessItemsCommandHandler(
    IItemRepository itemRepository,
    [FromKeyedServices(MetadataFieldValueRepositoryKey.Default)] IMetadataFieldValueRepository metadataFieldValueRepository,
    IEmbeddingRepository embeddingRepository,
    IStorageService storageService,
    IItemJobsService itemJobsService,
    INotificationBus notificationBus,
    ISettings settings,
    ILogger<ReprocessItemsCommandHandler> logger
) : ICommandHandler<ReprocessItemsCommand>
{
    private readonly IItemRepository _itemRepository = itemRepository;
    private readonly IMetadataFieldValueRepository _metadataFieldValueRepository = metadataFieldValueRepository;
    private readonly IEmbeddingRepository _embeddingRepository = embeddingRepository;
    private readonly IStorageService _storageService = storageService;
    private readonly IItemJobsService _itemJobsService = itemJobsService;
    private readonly INotificationBus _notificationBus = notificationBus;
    private readonly ISettings _settings = settings;
    private readonly ILogger<ReprocessItemsCommandHandler> _logger = logger;

    public async Task Handle(ReprocessItemsCommand command, CancellationToken cancellationToken = default)
    {
        // If the storage root cannot be found, the method returns without changing any item, and
        // the caller is not told.
        if (_storageService.GetStorageRoot(command.Storage.Identifier) is not Some<StorageRoot>(var storageRoot))
        {
            return;
        }
        try
        {
            foreach (var item in command.Items)
            {
                // This must run before the reset below, because it reads each item's current
                // DefaultMetadataFieldValues to decide which metadata fields to delete. The reset
                // copies have that list emptied.
                await _metadataFieldValueRepository.DeleteMetadataFieldValuesForMetadataFieldsAsync(GetDataAccessSettings(), item.Id, item.DefaultMetadataFieldValues.Select(metadataFieldValueModel => metadataFieldValueModel.MetadataField), cancellationToken).ConfigureAwait(false);
            }
            // The `with` expression builds new records, so command.Items keeps its old values.
            // Clearing both ProcessedJobs and FailedJobs marks every job as neither done nor
            // failed.
            var itemModelsToReset = command.Items.Select(itemModel => itemModel with
            {
                DefaultMetadataFieldValues = [],
                ScrubCount = 0,
                ProcessedJobs = ProcessedItemJobs.None,
                FailedJobs = ProcessedItemJobs.None
            }).ToArray();
            var itemModels = await _itemRepository.AddOrUpdateItemsAsync(GetDataAccessSettings(), itemModelsToReset, cancellationToken).ConfigureAwait(false);
            // The saved models are turned into an array once, because they are enumerated again
            // for embeddings, thumbnails, the notification, path marking and job scheduling.
            var updatedItemModels = itemModels.ToArray();
            // Embeddings are deleted by the identifiers of the saved models returned by the
            // repository, not by those in the command.
            await _embeddingRepository.DeleteAsync(GetVectorStoreSettings(), updatedItemModels.Select(itemModel => itemModel.Identifier), cancellationToken).ConfigureAwait(false);
            foreach (var itemModel in updatedItemModels)
            {
                var path = itemModel.Identifier.GetThumbnailFolderPath(ThumbnailsFolderPath);
                // The existence check lets items that never had thumbnails pass through. The
                // recursive delete removes the folder and everything inside it.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            // Subscribers are notified before new jobs are scheduled, with the same saved models.
            await _notificationBus.PublishAsync(new ItemResetNotification(updatedItemModels), cancellationToken).ConfigureAwait(false);
            // The spread copies the thumbnail count table into a new collection, so the snapshot
            // given to the jobs does not change if the settings collection changes later.
            var settingsSnapshot = new BusinessLogicJobsSettingsSnapshot(_settings.GeneralSettingsThumbnailOffset, _settings.GeneralSettingsThumbnailSize, [.. _settings.GeneralSettingsThumbnailCountTable]);
            // Choose keeps only the items for which a platform path could be created from the
            // storage id and root. Items that fail are silently left out of this call.
            HermesDebugLogging.Mark(updatedItemModels.Select(itemModel => itemModel.TryCreatePlatformPath(command.Storage.Id, storageRoot)).Choose().Select(platformPath => (string)platformPath));
            // Jobs are requested for every saved model, together with the storage root resolved at
            // the start.
            await _itemJobsService.EnsureJobs(command.Storage.Id, storageRoot, settingsSnapshot, updatedItemModels, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Unlike cancellation, every other failure is logged with its full exception before
            // being rethrown.
            _logger.LogError(exception, "Failed to reprocess items");
            throw;
        }
    }
}
