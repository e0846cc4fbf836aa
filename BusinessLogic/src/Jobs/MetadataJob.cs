/*
 * Extracts metadata for one item's file with the hermes service and stores the values against that
 * item through the keyed default metadata field value repository. It then marks the item's
 * metadata job as processed. If extraction returns nothing, the job fails with
 * NoMetadataFieldsRetrieved; nothing is written and the item is not marked. On success the payload
 * holds what the repository returned, not the raw extracted list.
 */
using DataAccess.Repositories;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;

namespace BusinessLogic.Jobs;

public class MetadataJob(
    [FromKeyedServices(MetadataFieldValueRepositoryKey.Default)] IMetadataFieldValueRepository defaultMetadataFieldValueRepository,
    IItemRepository itemRepository,
    Interfaces.IHermesService hermesService,
    ILogger<MetadataJob> logger,
    StorageId storageId,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    PlatformPath platformPath
) : JobDefinition<MetadataJobPayload, MetadataJobFailure>
{
    public readonly StorageId StorageId = storageId;

    public readonly ItemId ItemId = itemId;

    public readonly ItemIdentifier ItemIdentifier = itemIdentifier;

    public readonly PlatformPath PlatformPath = platformPath;

    public override async Task<Result<MetadataJobPayload, MetadataJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        logger.LogDebug("Extracting metadata for '{PlatformPath}' ({ItemIdentifier})", PlatformPath, ItemIdentifier);

        // The list is materialized once, so the empty check and the repository call see the same
        // values.
        List<MetadataFieldValueModel> extractedMetadataFieldValueModels = hermesService
            .ExtractMetadata(PlatformPath, cancellationToken)
            .ToList();

        if (extractedMetadataFieldValueModels.Count == 0)
        {
            logger.LogWarning("No metadata fields were extracted for '{PlatformPath}' ({ItemIdentifier})", PlatformPath, ItemIdentifier);
            // Returning here skips both writes, so the item stays unmarked for this job.
            return Result<MetadataJobPayload, MetadataJobFailure>.Failure(new(MetadataJobFailureReason.NoMetadataFieldsRetrieved));
        }

        // Task.Run puts the repository call on a thread-pool thread; its token only stops the task
        // from starting if cancellation has already been requested.
        IEnumerable<MetadataFieldValueModel> addedOrUpdatedMetadataFieldValueModels = await Task.Run(
            async () => await defaultMetadataFieldValueRepository.AddOrUpdateMetadataFieldValuesAsync(
                AppInfo.GetDataAccessSettings(),
                ItemId,
                extractedMetadataFieldValueModels,
                cancellationToken
            ),
            cancellationToken
        );

        // The item is marked only after the values are stored, so a failing store leaves the job
        // unprocessed.
        await itemRepository.MarkItemJobAsProcessedAsync(AppInfo.GetDataAccessSettings(), ItemId, ProcessedItemJobs.MetadataJob, cancellationToken);

        logger.LogDebug("Extracted metadata for {ItemIdentifier} extracted {FieldCount} metadata field(s)", ItemIdentifier, addedOrUpdatedMetadataFieldValueModels?.Count() ?? 0);

        // A null repository result gives an empty payload list, and the log line above reports 0.
        return Result<MetadataJobPayload, MetadataJobFailure>.Success(new(addedOrUpdatedMetadataFieldValueModels?.ToList() ?? []));
    }
}

public sealed record MetadataJobFailure(MetadataJobFailureReason Reason) : IJobFailure;

/// <summary>
/// ProcessedJob defaults to MetadataJob, so callers built from the constructor carry the job kind
/// without setting it.
/// </summary>
public sealed record MetadataJobPayload(IReadOnlyCollection<MetadataFieldValueModel> DefaultMetadataFieldValues, ProcessedItemJobs ProcessedJob = ProcessedItemJobs.MetadataJob) : IJobPayload;
