/*
 * Generates the scrub thumbnails for one item and can then copy one of them over the poster
 * thumbnail. The number of thumbnails is chosen from the item's stored duration through the
 * settings' thumbnail count table. The duration is read through the keyed default metadata field
 * value repository. Offset and size come from the settings snapshot captured at construction. On
 * success the item's scrub count is set to the chosen count and the thumbnails job is marked
 * processed; an empty extraction yields a NoThumbnailsRetrieved failure with no repository writes.
 */
using BusinessLogic.Interfaces;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Jobs;

public class GenerateThumbnailsJob : JobDefinition<IJobPayload, GenerateThumbnailsJobFailure>
{
    public readonly StorageId StorageId;
    public readonly ItemId ItemId;
    public readonly ItemIdentifier ItemIdentifier;
    public readonly PlatformPath PlatformPath;

    private readonly IHermesService _hermesService;
    private readonly IItemRepository _itemRepository;
    /// <summary>
    /// Resolved from dependency injection under the Default key, so only the repository registered
    /// under that key supplies the duration here.
    /// </summary>
    private readonly IMetadataFieldValueRepository _defaultMetadataFieldValueRepository;
    private readonly ILogger<GenerateThumbnailsJob> _logger;
    private readonly SettingsSnapshot _settingsSnapshot;
    private readonly int _posterThumbnailIndex;
    private readonly System.Collections.Generic.IReadOnlyList<ThumbnailCountMapping> _thumbnailCountTable;

    public GenerateThumbnailsJob(IHermesService hermesService, IItemRepository itemRepository,
        [FromKeyedServices(DataAccess.Repositories.MetadataFieldValueRepositoryKey.Default)] IMetadataFieldValueRepository defaultMetadataFieldValueRepository,
        ILogger<GenerateThumbnailsJob> logger,
        StorageId storageId, ItemId itemId, ItemIdentifier itemIdentifier, PlatformPath platformPath, SettingsSnapshot settingsSnapshot, int posterThumbnailIndex, params JobIdentifier[] jobIdentifierDependencies) : base(jobIdentifierDependencies)
    {
        _hermesService = hermesService;
        _itemRepository = itemRepository;
        _defaultMetadataFieldValueRepository = defaultMetadataFieldValueRepository;
        _logger = logger;
        _settingsSnapshot = settingsSnapshot;
        _posterThumbnailIndex = posterThumbnailIndex;

        // ToList copies the table at construction, so the count lookup uses the table as it stood
        // when the job was created.
        _thumbnailCountTable = settingsSnapshot.ThumbnailCountTable.ToList();
        StorageId = storageId;
        ItemId = itemId;
        ItemIdentifier = itemIdentifier;
        PlatformPath = platformPath;
    }

    public override async Task<Result<IJobPayload, GenerateThumbnailsJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        // When no duration can be read, Reduce falls back to 0 seconds, so the table lookup still
        // runs and returns whatever count it gives for zero.
        var durationSeconds = (await _defaultMetadataFieldValueRepository.GetMetadataFieldValuesAsync(
            AppInfo.GetDataAccessSettings(), ItemId, cancellationToken)).GetDurationSeconds().Reduce(0d);
        int thumbnailCount = _thumbnailCountTable.GetExpectedCount(durationSeconds);

        _logger.LogDebug("Extracting thumbnails for '{PlatformPath}' ({ItemIdentifier})", PlatformPath, ItemIdentifier);
        // ItemIdentifier is passed where the poster job passes the poster file name, and the sum
        // counts entries across all returned collections.
        var thumbnailsCreated = _hermesService.GenerateThumbnails(PlatformPath,
            ItemIdentifier.GetThumbnailFolderPath(
                AppInfo.ThumbnailsFolderPath), ItemIdentifier, thumbnailCount, _settingsSnapshot.ThumbnailOffset,
                _settingsSnapshot.ThumbnailSize, cancellationToken).Values.Sum(thumbnails => thumbnails.Count);
        if (thumbnailsCreated is 0)
        {
            _logger.LogWarning("No thumbnails were extracted for '{PlatformPath}' ({ItemIdentifier})",
                PlatformPath, ItemIdentifier);
            return Result<IJobPayload, GenerateThumbnailsJobFailure>.Failure(new GenerateThumbnailsJobFailure(GenerateThumbnailsJobFailureReason.NoThumbnailsRetrieved));
        }

        // A positive index names which generated thumbnail is copied over the poster file. Zero or
        // a negative value leaves the poster as it is.
        if (_posterThumbnailIndex > 0)
        {
            var thumbnailFolderPath = AppInfo.ThumbnailsFolderPath;
            var sourceThumbnailPath = ItemIdentifier.GetThumbnailFilePath(thumbnailFolderPath, _posterThumbnailIndex);
            // If the selected thumbnail file does not exist, the copy is skipped without failing
            // the job.
            if (System.IO.File.Exists(sourceThumbnailPath))
            {
                // Overwrite is true, so an existing poster thumbnail file is replaced.
                System.IO.File.Copy(sourceThumbnailPath, ItemIdentifier.GetPosterThumbnailFilePath(thumbnailFolderPath), true);
            }
        }

        // The stored scrub count is the requested thumbnailCount, not thumbnailsCreated, so it
        // follows the table lookup rather than the number of entries returned.
        await _itemRepository.UpdateScrubCountAsync(
            AppInfo.GetDataAccessSettings(), ItemId, thumbnailCount, cancellationToken);
        await _itemRepository.MarkItemJobAsProcessedAsync(AppInfo.GetDataAccessSettings(), ItemId,
            Domain.Types.ProcessedItemJobs.GenerateThumbnailsJob, cancellationToken);
        _logger.LogDebug("Extract thumbnails for {ItemIdentifier} extracted {ThumbnailCount} thumbnail(s)",
            ItemIdentifier, thumbnailCount);
        // The payload likewise carries the requested thumbnailCount along with the processed job
        // type.
        return Result<IJobPayload, GenerateThumbnailsJobFailure>.Success(new GenerateThumbnailsJobPayload(thumbnailCount, Domain.Types.ProcessedItemJobs.GenerateThumbnailsJob));
    }
}

public sealed record GenerateThumbnailsJobFailure(GenerateThumbnailsJobFailureReason Reason) : IJobFailure;
