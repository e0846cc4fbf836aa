/*
 * Wraps an asynchronous Hermes controller behind the synchronous IHermesService calls, blocking on
 * each controller task and turning its results into domain models. Each public method checks
 * cancellation, opens a debug-logging scope for the path, and calls the controller with Debug
 * logging only while that scope is active. Any failure is logged and rethrown, and cancellation is
 * checked again afterwards. ParseDirectory does most of the work: it runs each parsed clip through
 * the whitelist and blacklist helpers and turns each clip that passes into an item with one
 * storage entry and one asset per clip file. No state is kept between calls beyond the injected
 * controller and logger.
 */
using BusinessLogic.Extensions;
using BusinessLogic.Helpers;
using BusinessLogic.Interfaces;
using Domain.Helpers;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BusinessLogic.Services;

public class HermesCliService : IHermesService
{
    private readonly IHermesController _hermesController;
    private readonly ILogger<HermesCliService> _logger;

    public HermesCliService(IHermesController hermesController, ILogger<HermesCliService> logger)
    {
        _hermesController = hermesController;
        _logger = logger;
    }

    public List<ItemModel> ParseDirectory(StorageId storageId, PlatformPath platformPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Passing false opens the scope without native output capture. Disposing it at method exit
        // restores the previous scope flag, so IsScopeActive below reflects only this path's mark.
        using var logScope = HermesDebugLogging.BeginScopeIfMarked(platformPath, false);
        List<HermesParsedClip> hermesParsedClips;
        try
        {
            // GetAwaiter().GetResult() blocks the calling thread until indexing completes. It
            // rethrows the task's own exception rather than an AggregateException, so the catch
            // clauses below see the original type. A null log level is passed when the path is not
            // marked.
            hermesParsedClips = _hermesController.IndexPaths(
                    [platformPath],
                    excludeClipFormats: ExcludeClipFormats.SpineProjectFiles,
                    cancellationToken: cancellationToken,
                    logLevel: HermesDebugLogging.IsScopeActive ? IHermesLogLevel.HermesLogLevel.Debug : null)
                .GetAwaiter()
                .GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged without the exception object and rethrown unchanged, so
            // callers still see the OperationCanceledException.
            _logger.LogError($"OperationCanceledException parsing directory '{platformPath}' for storage {storageId}");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Exception parsing directory '{platformPath}' for storage {storageId}");
            throw;
        }

        // Indexing may finish just as cancellation is requested, so this check skips building
        // results nobody will use.
        cancellationToken.ThrowIfCancellationRequested();

        // Apply black list and white list filtering
        var blackListFilters = HermesServiceHelper.GetDefaultBlackListFilter();
        var whiteListFilters = HermesServiceHelper.GetWhiteListFilters();

        var itemModels = new List<ItemModel>();
        foreach (var clip in hermesParsedClips)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null clips and clips without assets produce no item. Cancellation is also checked
            // once per clip.
            if (clip == null || clip.ClipAssets == null || clip.ClipAssets.Count == 0)
                continue;

            // More than one asset marks an image sequence, which later decides whose timestamps
            // are read.
            var isSequence = clip.ClipAssets.Count > 1;
            // Total size is the sum of every asset's on-disk length; for example, three frames of
            // 100, 200 and 300 bytes give 600.
            var totalSize = clip.ClipAssets.Sum(asset => new FileInfo(asset.Path).Length);

            // For sequences, ClipAssets[0].Path is the first frame file (e.g. image_0001.png),
            // not the directory. Use the file path for whitelist/blacklist filtering.
            var firstAssetPath = clip.ClipAssets[0].Path;
            // A clip is kept only if its first asset passes the whitelist and then the blacklist,
            // and its containing directory then passes the blacklist with different flag
            // arguments. Failing any check drops the whole clip, including every sequence frame.
            if (firstAssetPath == null || !HermesServiceHelper.PassesWhiteListFilter(firstAssetPath, true, whiteListFilters, false))
                continue;
            if (!HermesServiceHelper.PassesBlackListFilter(firstAssetPath, true, blackListFilters, false))
                continue;

            var clipDirectory = Path.GetDirectoryName(firstAssetPath);
            if (clipDirectory == null || !HermesServiceHelper.PassesBlackListFilter(clipDirectory, false, blackListFilters, true))
                continue;

            var assets = clip.ClipAssets.Select(clipAsset => new AssetModel(
                    AssetId.Default,
                    AssetTypeHelper.ToAssetType(clipAsset.Type),
                    Path.GetFileName(clipAsset.Path),
                    new FileInfo(clipAsset.Path).Length,
                    null))
                .ToList();

            // The item path is the first asset's directory relative to the platform path's root;
            // root D:\media and asset D:\media\shots\a\img_0001.png give shots\a.
            var relativePath =
                Path.GetDirectoryName(Path.GetRelativePath(platformPath.GetRoot()!,
                    firstAssetPath));

            // Sequences take timestamps from their directory, and single-file clips from the file
            // itself.
            var fileSystemInfo = isSequence ? (FileSystemInfo)new DirectoryInfo(clipDirectory!) : new FileInfo(firstAssetPath);
            if (relativePath == null || clip.ClipName == null)
                continue;

            // DateTime.UnixEpoch is passed as the alternative value for creation time, and the
            // creation time as the alternative for last write time, so an unreadable timestamp
            // falls back in that order.
            var creationTime = FileSystemTimestamp.ReadUtc(() => fileSystemInfo.CreationTimeUtc, DateTime.UnixEpoch);
            var lastWriteTime = FileSystemTimestamp.ReadUtc(() => fileSystemInfo.LastWriteTimeUtc, creationTime);
            var storageItemModel = new StorageItemModel(
                storageId,
                ItemId.Default,
                new NormalizedPath(relativePath),
                creationTime,
                lastWriteTime,
                Domain.Types.FileState.OK,
                totalSize,
                null);
            itemModels.Add(ItemModel.New(
                clip.ClipName,
                ItemTypeHelper.ToItemType(clip.Format),
                [storageItemModel],
                assets));
        }

        return itemModels;
    }

    public IEnumerable<MetadataFieldValueModel> ExtractMetadata(PlatformPath platformPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var logScope = HermesDebugLogging.BeginScopeIfMarked(platformPath, false);
        Dictionary<string, FenleNex.Win.SharedDependencies.HermesController.Metadata.HermesClipMetadata> hermesClipMetadata;
        try
        {
            hermesClipMetadata = _hermesController.ExtractMetadata([platformPath], cancellationToken: cancellationToken,
                    logLevel: HermesDebugLogging.IsScopeActive ? IHermesLogLevel.HermesLogLevel.Debug : null)
                .GetAwaiter()
                .GetResult();
        }
        catch (OperationCanceledException)
        {
            _logger.LogError($"OperationCanceledException extracting metadata for '{platformPath}'");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Exception extracting metadata for '{platformPath}'");
            throw;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The controller result is keyed by path string. If this path has no entry, an empty
        // sequence is returned instead of null.
        var hermesClipMetadataModel = hermesClipMetadata.TryGetValue(platformPath, out var metadata) ? metadata : null;
        return hermesClipMetadataModel?.ToMetadataFieldValues().ToArray() ?? [];
    }

    public Dictionary<string, List<string>> GenerateThumbnails(PlatformPath platformPath, string outputDirectory, string thumbnailName, int thumbnailCount, int thumbnailOffset, int thumbnailSize,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var logScope = HermesDebugLogging.BeginScopeIfMarked(platformPath, false);
        Dictionary<string, List<string>> thumbnailsPerPlatformPath;
        try
        {
            // Stills are written into outputDirectory under thumbnailName. The returned dictionary
            // maps each input path to its output file paths and is passed on exactly as the
            // controller produced it.
            thumbnailsPerPlatformPath = _hermesController.ExtractStills([platformPath], outputDirectory, thumbnailCount, thumbnailOffset, thumbnailSize, useSeek: true, outputFilename: thumbnailName, cancellationToken: cancellationToken,
                    logLevel: HermesDebugLogging.IsScopeActive ? IHermesLogLevel.HermesLogLevel.Debug : null)
                .GetAwaiter()
                .GetResult();
        }
        catch (OperationCanceledException)
        {
            _logger.LogError(
                $"OperationCanceledException generating {thumbnailCount} thumbnails for '{platformPath}'");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, $"Exception generating {thumbnailCount} thumbnails for '{platformPath}'");
            throw;
        }

        cancellationToken.ThrowIfCancellationRequested();
        return thumbnailsPerPlatformPath;
    }
}
