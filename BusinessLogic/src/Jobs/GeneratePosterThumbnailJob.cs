/*
 * Extracts a single poster thumbnail for one item through the Hermes service. When at least one
 * image comes back, it marks the item's poster thumbnail job as processed in the repository. The
 * image goes into the item's thumbnail folder under AppInfo.ThumbnailsFolderPath with the poster
 * file name, using the offset and size given at construction. An empty result yields a
 * NoThumbnailRetrieved failure and leaves the item unmarked.
 */
using BusinessLogic.Interfaces;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Jobs;

public class GeneratePosterThumbnailJob : JobDefinition<IJobPayload, GeneratePosterThumbnailJobFailure>
{
    public readonly StorageId StorageId;
    public readonly ItemId ItemId;
    public readonly ItemIdentifier ItemIdentifier;
    public readonly PlatformPath PlatformPath;

    private readonly IHermesService _hermesService;
    private readonly IItemRepository _itemRepository;
    private readonly ILogger<GeneratePosterThumbnailJob> _logger;
    private readonly int _thumbnailOffset;
    private readonly int _thumbnailSize;

    public GeneratePosterThumbnailJob(IHermesService hermesService, IItemRepository itemRepository,
        ILogger<GeneratePosterThumbnailJob> logger,
        StorageId storageId, ItemId itemId, ItemIdentifier itemIdentifier, PlatformPath platformPath,
        int thumbnailOffset, int thumbnailSize, params JobIdentifier[] jobIdentifierDependencies) : base(jobIdentifierDependencies)
    {
        _hermesService = hermesService;
        _itemRepository = itemRepository;
        _logger = logger;
        _thumbnailOffset = thumbnailOffset;
        _thumbnailSize = thumbnailSize;
        StorageId = storageId;
        ItemId = itemId;
        ItemIdentifier = itemIdentifier;
        PlatformPath = platformPath;
    }

    public override async Task<Result<IJobPayload, GeneratePosterThumbnailJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Extracting poster thumbnail for '{PlatformPath}' ({ItemIdentifier})", PlatformPath, ItemIdentifier);

        // GenerateThumbnails returns a map whose values are collections, and summing their counts
        // gives the total entries across all keys. The count argument is 1 here, where
        // GenerateThumbnailsJob passes its computed thumbnail count.
        var thumbnailsCreated = _hermesService.GenerateThumbnails(PlatformPath,
            ItemIdentifier.GetThumbnailFolderPath(
                AppInfo.ThumbnailsFolderPath), ItemIdentifier.GetPosterThumbnailFileName(), 1, _thumbnailOffset,
                _thumbnailSize, cancellationToken).Values.Sum(thumbnails => thumbnails.Count);

        // This check comes before any repository write, so an extraction that returned nothing is
        // never recorded as processed.
        if (thumbnailsCreated is 0)
        {
            _logger.LogWarning("No poster thumbnail was extracted for '{PlatformPath}' ({ItemIdentifier})",
                PlatformPath, ItemIdentifier);
            return Result<IJobPayload, GeneratePosterThumbnailJobFailure>.Failure(new GeneratePosterThumbnailJobFailure(GeneratePosterThumbnailJobFailureReason.NoThumbnailRetrieved));
        }

        // The item is marked only on the success path, and the returned payload names the same
        // ProcessedItemJobs value that was stored.
        await _itemRepository.MarkItemJobAsProcessedAsync(AppInfo.GetDataAccessSettings(), ItemId,
            Domain.Types.ProcessedItemJobs.GeneratePosterThumbnailJob, cancellationToken);
        _logger.LogDebug("Extracted poster thumbnail for {ItemIdentifier}", ItemIdentifier);
        return Result<IJobPayload, GeneratePosterThumbnailJobFailure>.Success(new GeneratePosterThumbnailJobPayload(Domain.Types.ProcessedItemJobs.GeneratePosterThumbnailJob));
    }
}

/// <summary>
/// The default equals the only value this job passes, so the payload can also be built without
/// arguments.
/// </summary>
public sealed record GeneratePosterThumbnailJobPayload(Domain.Types.ProcessedItemJobs ProcessedJob = Domain.Types.ProcessedItemJobs.GeneratePosterThumbnailJob) : IJobPayload;
public sealed record GeneratePosterThumbnailJobFailure(GeneratePosterThumbnailJobFailureReason Reason) : IJobFailure;
