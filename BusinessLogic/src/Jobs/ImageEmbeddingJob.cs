/*
 * Builds image embeddings for one item from its thumbnails and stores three pooled vectors for it.
 * ExecuteAsync reads the item's scrub count and expects exactly that many thumbnails; otherwise it
 * fails and reports the thumbnail job as unprocessed. With a leased model it embeds each
 * thumbnail, pools the list into mean, max and attention vectors, and upserts each one. Only after
 * that does it mark the item's embedding job as processed. Job identifiers given as dependencies
 * go to the base definition.
 */
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using ImageTextEmbeddings;
using ImageTextEmbeddings.Pooling;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;

namespace BusinessLogic.Jobs;

public class ImageEmbeddingJob(
    SharedResource<IImageTextEmbeddingModel> resourcePool,
    IEmbeddingRepository embeddingRepository,
    IItemRepository itemRepository,
    EmbeddingPooler embeddingPooler,
    ILogger<ImageEmbeddingJob> logger,
    IReadOnlyCollection<StorageId> storageIds,
    ItemId itemId,
    ItemIdentifier itemIdentifier,
    params JobIdentifier[] jobIdentifierDependencies) : JobDefinition<ImageEmbeddingJobPayload, ImageEmbeddingJobFailure>(jobIdentifierDependencies)
{
    private readonly SharedResource<IImageTextEmbeddingModel> _resourcePool = resourcePool;
    private readonly IEmbeddingRepository _embeddingRepository = embeddingRepository;
    private readonly IItemRepository _itemRepository = itemRepository;
    private readonly EmbeddingPooler _embeddingPooler = embeddingPooler;
    private readonly ILogger<ImageEmbeddingJob> _logger = logger;

    public readonly IReadOnlyCollection<StorageId> StorageIds = storageIds;
    public readonly ItemId ItemId = itemId;
    public readonly ItemIdentifier ItemIdentifier = itemIdentifier;

    public override async Task<Result<ImageEmbeddingJobPayload, ImageEmbeddingJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var scrubCount = await _itemRepository.GetScrubCountAsync(AppInfo.GetDataAccessSettings(), ItemId, cancellationToken);

        var thumbnails = ItemIdentifier.GetThumbnails(AppInfo.ThumbnailsFolderPath, scrubCount, 0);

        // A mismatch means thumbnails are incomplete, for example 8 scrubs recorded but 5 files
        // found; the failure names GenerateThumbnailsJob as unprocessed and nothing as processed.
        if (thumbnails.Count != scrubCount)
        {
            return Result<ImageEmbeddingJobPayload, ImageEmbeddingJobFailure>.Failure(new ImageEmbeddingJobFailure(ProcessedItemJobs.None, ProcessedItemJobs.GenerateThumbnailsJob, ImageEmbeddingJobFailureReason.NoThumbnailsFound));
        }

        // The model lease is held until the method returns, through pooling and every database
        // write, and is released on dispose.
        using var lease = _resourcePool.Acquire();

        // Sized up front because each thumbnail adds exactly one embedding.
        var embeddings = new List<float[]>(thumbnails.Count);

        foreach (var thumbnail in thumbnails)
        {
            // The token is checked before each thumbnail because the embedding call itself takes
            // no token.
            cancellationToken.ThrowIfCancellationRequested();
            embeddings.Add(lease.Resource.GetImageEmbedding(thumbnail.Path));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // One list of per-thumbnail vectors yields three pooled vectors, each stored under its own
        // PoolingType.
        var (mean, max, attention) = _embeddingPooler.Pool(embeddings);
        var vectorStoreSettings = AppInfo.GetVectorStoreSettings();
        await _embeddingRepository.UpsertEmbeddingAsync(vectorStoreSettings, ItemIdentifier, PoolingType.Mean, mean, cancellationToken);
        await _embeddingRepository.UpsertEmbeddingAsync(vectorStoreSettings, ItemIdentifier, PoolingType.Max, max, cancellationToken);
        await _embeddingRepository.UpsertEmbeddingAsync(vectorStoreSettings, ItemIdentifier, PoolingType.Attention, attention, cancellationToken);

        // This runs only after all three upserts finish, so a failure part way leaves the job
        // unmarked and eligible to run again.
        await _itemRepository.MarkItemJobAsProcessedAsync(AppInfo.GetDataAccessSettings(), ItemId, ProcessedItemJobs.ImageEmbeddingJob, cancellationToken);

        _logger.LogDebug("Image embedding for {ItemIdentifier} embedded {ThumbnailCount} thumbnail(s) and store 3 pooled vectors", ItemIdentifier, thumbnails.Count);

        return Result<ImageEmbeddingJobPayload, ImageEmbeddingJobFailure>.Success(new ImageEmbeddingJobPayload(ProcessedItemJobs.ImageEmbeddingJob));
    }
}
