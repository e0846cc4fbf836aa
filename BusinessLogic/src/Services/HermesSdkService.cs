/*
 * Runs the same three IHermesService operations as the CLI-based service, but through pooled
 * native SDK controller instances. Each public method rents a controller behind a semaphore that
 * caps concurrent instances and runs the native call through InvokeNative with a three-minute
 * deadline. A finally block then returns the controller, or discards it when the call timed out.
 * Parsed clips are filtered and converted as in the other service, and thumbnails are also renamed
 * to the caller's chosen name. Every rent must be paired with exactly one return, or the semaphore
 * loses a slot for good.
 */
using BusinessLogic.Extensions;
using BusinessLogic.Helpers;
using BusinessLogic.Interfaces;
using Domain.Helpers;
using Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Settings;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Services;

public class HermesSdkService : IHermesService
{
    private readonly ISettings _settings;
    private readonly ObjectPool<IHermesSDKController> _hermesSdkControllerPool;
    private readonly ILogger<HermesSdkService> _logger;
    private readonly SemaphoreSlim _sdkConcurrencyGate;
    /// <summary>
    /// The timeout is shared by every instance of the service. A native call still running after
    /// this long is abandoned by its caller but keeps running.
    /// </summary>
    private static readonly TimeSpan NativeCallTimeout = TimeSpan.FromMinutes(3);

    public HermesSdkService(ObjectPool<IHermesSDKController> hermesSdkControllerPool, ISettings settings, ILogger<HermesSdkService> logger)
    {
        _settings = settings;
        _hermesSdkControllerPool = hermesSdkControllerPool;
        _logger = logger;
        // Initial and maximum counts both come from settings, so that many controllers can be
        // rented at once. SemaphoreSlim throws ArgumentOutOfRangeException for a maximum below
        // one.
        _sdkConcurrencyGate = new SemaphoreSlim(_settings.HermesMaxConcurrentSdkInstances, _settings.HermesMaxConcurrentSdkInstances);
    }

    /// <summary>
    /// Blocks until a slot is free. If the token is cancelled while waiting, Wait throws
    /// OperationCanceledException and no slot is taken.
    /// </summary>
    private IHermesSDKController RentHermesSDKController(CancellationToken cancellationToken)
    {
        // Bounds the number of native SDK instances in use at once.
        _sdkConcurrencyGate.Wait(cancellationToken);
        try
        {
            return _hermesSdkControllerPool.Get();
        }
        catch
        {
            // The slot was taken but no controller was handed out, so it is given back before
            // rethrowing.
            _sdkConcurrencyGate.Release();
            throw;
        }
    }

    /// <summary>
    /// Call this exactly once per successful rent. The slot is released whether or not the
    /// controller goes back to the pool.
    /// </summary>
    private void ReturnHermesSDKController(IHermesSDKController hermesSDKController, bool controllerIsHealthy)
    {
        // A native call that blew its deadline may still be running inside the
        // instance. Discard such an instance instead of recycling it, then free
        // the slot for other parses.
        if (controllerIsHealthy)
        {
            _hermesSdkControllerPool.Return(hermesSDKController);
        }
        _sdkConcurrencyGate.Release();
    }

    /// <summary>
    /// Runs a native Hermes SDK call on a thread pool thread and bounds how long we wait for it.
    /// The SDK calls take no cancellation token, so a native call that stops making progress
    /// would wedge its caller forever. The deadline turns that wedge into a TimeoutException
    /// that unwinds and frees the pool slot.
    /// </summary>
    private TResult InvokeNative<TResult>(IHermesSDKController controller, Func<TResult> nativeCall, string operationDescription, string path)
    {
        // The default argument also starts native output capture when the path is marked and a
        // capture factory is set. Disposing the scope at method exit undoes both.
        using var logScope = HermesDebugLogging.BeginScopeIfMarked(path);

        // Raise the instance's log level only for a marked path, unless debug logging is already on globally.
        var raiseLogLevel = HermesDebugLogging.IsScopeActive && !_settings.HermesDebugLoggingEnabled;
        if (raiseLogLevel)
        {
            controller.SetLogLevel(IHermesLogLevel.HermesLogLevel.Debug);
        }

        // Running the call on a pool thread lets this thread stop waiting at the deadline. The
        // call itself is not stopped and keeps the controller busy.
        var task = Task.Run(nativeCall);
        var completed = task.Wait(NativeCallTimeout);

        // On timeout the raised log level is left in place, because this throw comes before the
        // try. Callers mark such a controller unhealthy, so it is not pooled again.
        if (!completed)
        {
            _logger.LogError("Hermes SDK call timed out after {Timeout} while {Operation}; discarding the stuck controller instance instead of returning it to the pool.", NativeCallTimeout, operationDescription);
            throw new TimeoutException($"Hermes SDK call timed out while {operationDescription}.");
        }

        try
        {
            // The task has already completed here, so GetResult returns at once.
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            // The instance is pooled, so a raised log level must not outlive this call.
            if (raiseLogLevel)
            {
                controller.SetLogLevel(IHermesLogLevel.HermesLogLevel.Off);
            }
        }
    }

    public List<ItemModel> ParseDirectory(StorageId storageId, PlatformPath platformPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Renting happens before the try, so a cancelled or failed rent never reaches the finally
        // block and releases nothing it did not take.
        var hermesSDKController = RentHermesSDKController(cancellationToken);
        var controllerIsHealthy = true;
        try
        {
            // Get HermesParsedClips (no native Hermes SDK cancellation mechanism yet).
            List<HermesParsedClip> hermesParsedClips = new();
            try
            {
                // Native parsing cannot be cancelled; the token is checked only before renting and
                // after the call returns. The empty list is replaced by the result, or the method
                // throws.
                hermesParsedClips = InvokeNative(hermesSDKController, () => hermesSDKController.ParseDirectory(
                    [platformPath],
                    null,
                    "image,audio"),
                    $"parsing directory '{platformPath}' for storage {storageId}",
                    platformPath);
            }
            catch (TimeoutException)
            {
                // A timed-out controller may still be running the native call, so it is flagged to
                // be dropped rather than pooled. InvokeNative has already logged the timeout, so
                // nothing is logged here.
                controllerIsHealthy = false;
                throw;
            }
            catch (Exception ex)
            {
                // Other failures leave the controller marked healthy, so it goes back to the pool.
                _logger.LogError(ex, $"Exception parsing directory '{platformPath}' for storage {storageId}");
                throw;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Apply black list and white list filtering
            var blackListFilters = HermesServiceHelper.GetDefaultBlackListFilter();
            var whiteListFilters = HermesServiceHelper.GetWhiteListFilters();

            // Convert the parsed clips to item models
            var itemModels = new List<ItemModel>();
            foreach (var clip in hermesParsedClips)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (clip == null || clip.ClipAssets == null || clip.ClipAssets.Count == 0)
                    continue;

                var isSequence = clip.ClipAssets.Count > 1;

                // For sequences, ClipAssets[0].Path is the first frame file (e.g. image_0001.png),
                // not the directory. Use the file path for whitelist/blacklist filtering.
                var firstAssetPath = clip.ClipAssets[0].Path;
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

                // The total is summed from the asset models already built, so each file length is
                // read only once; for example, frames of 100, 200 and 300 bytes give 600.
                var totalSize = assets.Sum(asset => asset.FileSize);

                // For root D:\media and first asset D:\media\shots\a\img_0001.png, the item path
                // is shots\a.
                var relativePath =
                    Path.GetDirectoryName(Path.GetRelativePath(platformPath.GetRoot()!,
                        firstAssetPath));

                // Sequences are treated as a directory item with the individual files as assets,
                // otherwise the file itself is the item.
                var fileSystemInfo = isSequence ? (FileSystemInfo)new DirectoryInfo(clipDirectory) : new FileInfo(firstAssetPath);
                if (relativePath == null || clip.ClipName == null)
                    continue;

                // An unreadable creation time falls back to DateTime.UnixEpoch, and an unreadable
                // last write time falls back to the creation time.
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
        finally
        {
            // Runs on success, on every exception and on cancellation after renting, so the slot
            // taken by this call is always released.
            ReturnHermesSDKController(hermesSDKController, controllerIsHealthy);
        }
    }
    public IEnumerable<MetadataFieldValueModel> ExtractMetadata(PlatformPath platformPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var hermesSDKController = RentHermesSDKController(cancellationToken);
        var controllerIsHealthy = true;
        try
        {
            var metadata = new List<MetadataFieldValueModel>();
            Dictionary<string, FenleNex.Win.SharedDependencies.HermesController.Metadata.HermesClipMetadata> hermesClipMetadata;
            try
            {
                hermesClipMetadata = InvokeNative(hermesSDKController, () => hermesSDKController.ExtractMetadata([platformPath], null, null, IHermesLogLevel.HermesLogLevel.Off),
                    $"extracting metadata for '{platformPath}'",
                    platformPath);
            }
            catch (TimeoutException)
            {
                controllerIsHealthy = false;
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception extracting metadata for '{platformPath}'");
                throw;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // When this path has no entry, the empty list stays, so callers get an empty sequence
            // and never null.
            var hermesClipMetadataModel = hermesClipMetadata.TryGetValue(platformPath, out var value) ? value : null;
            if (hermesClipMetadataModel != null)
            {
                metadata = hermesClipMetadataModel.ToMetadataFieldValues().ToList();
            }
            return metadata;
        }
        finally
        {
            ReturnHermesSDKController(hermesSDKController, controllerIsHealthy);
        }
    }
    public Dictionary<string, List<string>> GenerateThumbnails(PlatformPath platformPath, string outputDirectory, string thumbnailName, int thumbnailCount, int thumbnailOffset, int thumbnailSize,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var hermesSDKController = RentHermesSDKController(cancellationToken);
        var controllerIsHealthy = true;
        try
        {
            var thumbnailsPerPlatformPath = new Dictionary<string, List<string>>();
            try
            {
                // The files this call writes into outputDirectory are renamed by the loop below.
                thumbnailsPerPlatformPath = InvokeNative(hermesSDKController, () => hermesSDKController.GenerateThumbnails(
                        [platformPath],
                        outputDirectory,
                        null,
                        "jpg",
                        thumbnailSize,
                        thumbnailCount,
                        thumbnailOffset,
                        useSeek: true,
                        logLevel: IHermesLogLevel.HermesLogLevel.Off),
                    $"generating {thumbnailCount} thumbnails for '{platformPath}'",
                    platformPath);
            }
            catch (TimeoutException)
            {
                controllerIsHealthy = false;
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex, $"Exception generating {thumbnailCount} thumbnails for '{platformPath}'");
                throw;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Move each result to the caller's requested output name.
            foreach (var clipThumbnails in thumbnailsPerPlatformPath.Values)
            {
                // Each thumbnail is moved to outputDirectory as thumbnailName_i.jpg, overwriting
                // any existing file; name clip with three thumbnails gives clip_0.jpg, clip_1.jpg
                // and clip_2.jpg. The list is updated in place, so the returned dictionary holds
                // the new paths. The index restarts for each dictionary entry.
                for (var i = 0; i < clipThumbnails.Count; i++)
                {
                    // Cancelling mid-loop leaves the earlier thumbnails moved and the rest under
                    // their original names.
                    cancellationToken.ThrowIfCancellationRequested();
                    var sourceFilePath = clipThumbnails[i];
                    var newFilePath = Path.Combine(outputDirectory, $"{thumbnailName}_{i}.jpg");
                    File.Move(sourceFilePath, newFilePath, true);
                    clipThumbnails[i] = newFilePath;
                }
            }

            return thumbnailsPerPlatformPath;
        }
        finally
        {
            ReturnHermesSDKController(hermesSDKController, controllerIsHealthy);
        }
    }
}
