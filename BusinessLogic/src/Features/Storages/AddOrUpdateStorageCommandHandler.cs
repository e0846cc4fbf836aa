/*
 * Registers the storage holding a path, records the path as a location on it and queues a scan of
 * it. Handle gets the root and volume label from ProcessPath, then the storage identifier from the
 * enabled file at that root or, through the fallback given to ReduceAsync, by identifying the
 * storage and writing a new enabled file. The identifier finds or creates the storage record. The
 * path relative to the root is added as a location if the storage lacks it, the storage service is
 * given the root, and last a scan job for the full path is queued.
 */
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.Logging;
using BusinessLogic.Extensions;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using System.IO;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Features.Storages;

/// <summary>
/// Command handler for adding or updating storage
/// </summary>
public sealed class AddOrUpdateStorageCommandHandler : ICommandHandler<AddOrUpdateStorageCommand, StorageModel>
{
    private readonly IStorageRepository _storageRepository;
    private readonly ILocationRepository _locationRepository;
    private readonly IStorageService _storageService;
    private readonly IEnabledFileService _enabledFileService;
    private readonly IStorageIdentificationService _storageIdentificationService;
    private readonly IPostHogService _postHogService;
    private readonly ILogger<AddOrUpdateStorageCommandHandler> _logger;
    private readonly IJobManager _jobManager;
    private readonly ScanJobFactory _scanJobFactory;


    public AddOrUpdateStorageCommandHandler(IStorageRepository storageRepository, ILocationRepository locationRepository, IStorageService storageService, IEnabledFileService enabledFileService, IStorageIdentificationService storageIdentificationService, IPostHogService postHogService, ILogger<AddOrUpdateStorageCommandHandler> logger, IJobManager jobManager, ScanJobFactory scanJobFactory)
    {
        _storageRepository = storageRepository;
        _locationRepository = locationRepository;
        _storageService = storageService;
        _enabledFileService = enabledFileService;
        _storageIdentificationService = storageIdentificationService;
        _postHogService = postHogService;
        _logger = logger;
        _jobManager = jobManager;
        _scanJobFactory = scanJobFactory;
    }

    public async Task<StorageModel> Handle(AddOrUpdateStorageCommand command, CancellationToken cancellationToken = default)
    {
        var path = command.Path;
        // The volume label is read here too, so a drive that is not ready makes DriveInfo throw
        // before any enabled file or repository work starts.
        var (storageRoot, label) = ProcessPath(path);

        if (storageRoot is null)
        {
            throw new ArgumentException("Path must have a root directory.", nameof(path));
        }

        // The outcome of ReadAsync is reduced with the delegate below as its fallback, and
        // whichever way it resolves, the resulting EnabledFileData supplies the identifier that
        // keys the storage record.
        var enabledFileData = await (await _enabledFileService.ReadAsync(storageRoot, cancellationToken)
                .ConfigureAwait(false))
            .ReduceAsync(async () =>
            {
                var storageIdentityResult = await _storageIdentificationService.IdentifyAsync(path, cancellationToken)
                    .ConfigureAwait(false);

                LogStorageIdentityResult(storageIdentityResult);

                // A Success outcome alone is not enough: an identity whose identifier is null or
                // whitespace counts as unidentified and gets StorageIdentifier.New instead.
                bool storageSuccessfullyIdentified =
                    storageIdentityResult.Outcome == IdentificationOutcome.Success
                    && !string.IsNullOrWhiteSpace(storageIdentityResult.Identity?.Identifier);

                StorageIdentifier identifier = storageSuccessfullyIdentified
                    ? new StorageIdentifier(storageIdentityResult.Identity!.Identifier!)
                    : StorageIdentifier.New;

                var data = new EnabledFileData(identifier);

                bool enabledFileWritten = false;
                Exception? enabledFileWriteException = null;

                // How a write failure is handled depends on where the identifier came from.
                // Cancellation always propagates unchanged. An identified storage logs the failure
                // and continues without the file. Otherwise the metric is sent with the exception
                // and the exception propagates, ending Handle.
                try
                {
                    await _enabledFileService.WriteAsync(storageRoot, data, cancellationToken).ConfigureAwait(false);
                    enabledFileWritten = true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception) when (storageSuccessfullyIdentified)
                {
                    enabledFileWriteException = exception;

                    _logger.LogWarning(exception,
                        "Failed to write enabled file for identified storage {StorageIdentifier}. Continuing.",
                        identifier);
                }
                catch (Exception exception)
                {
                    enabledFileWriteException = exception;

                    _postHogService.SendNewLocationMetric(storageIdentityResult, enabledFileWritten,
                        enabledFileWriteException);

                    throw;
                }

                // Reached after a successful write or a tolerated failure, so together with the
                // rethrowing catch each write attempt that is not cancelled sends one metric.
                _postHogService.SendNewLocationMetric(storageIdentityResult, enabledFileWritten,
                    enabledFileWriteException);

                return data;
            })
            .ConfigureAwait(false);

        var storageIdentifier = enabledFileData.StorageIdentifier;

        // Lookup is by identifier, not by root, so an existing record is reused whatever root it
        // was reached through. A miss creates one with the volume label passed for both label
        // arguments.
        var storageModel = await _storageRepository.GetStorageByIdentifierAsync(AppInfo.GetDataAccessSettings(), storageIdentifier, cancellationToken)
            .ConfigureAwait(false);
        if (storageModel is null)
        {
            storageModel = await _storageRepository.AddStorageAsync(AppInfo.GetDataAccessSettings(), new StorageModel(StorageId.Default, storageIdentifier, label, label), cancellationToken)
                .ConfigureAwait(false);
        }

        // Locations are stored relative to the root: D:\Photos\2020 with root D:\ becomes
        // Photos\2020, and the root itself becomes ".".
        var normalizedLocationPath = new NormalizedPath(Path.GetRelativePath((string)storageRoot, path));
        // If the repository returns null, the null-conditional gives null, which is not equal to
        // false, so no location is added; an empty list makes Any false and adds one.
        var isNewLocation = (await _locationRepository.GetLocationsByStorageIdAsync(storageModel.Id, cancellationToken)
                                 .ConfigureAwait(false))?
                                 .Any(locationModel => locationModel.LocationPath == normalizedLocationPath) == false;

        if (isNewLocation)
        {
            await _locationRepository.AddLocationAsync(new LocationModel(LocationId.Default, storageModel.Id, normalizedLocationPath), cancellationToken).ConfigureAwait(false);
        }

        await _storageService.AddOrUpdateStorageAsync(storageRoot, cancellationToken).ConfigureAwait(false);

        // The scan receives the full original path rather than the relative location, along with
        // an empty job identifier array.
        var scanJob = _scanJobFactory(storageRoot, storageModel.Id, new PlatformPath(path), Array.Empty<JobIdentifier>());
        await _jobManager.AddJob(scanJob).ConfigureAwait(false);

        return storageModel;
    }

    /// <summary>
    /// Only NotApplicable and Unreachable are logged, at debug level; Success and other outcomes
    /// fall through silently. Evidence is joined as key=value pairs, for example "a=1, b=2".
    /// </summary>
    private void LogStorageIdentityResult(StorageIdentityResult storageIdentityResult)
    {
        var evidenceString = string.Join(", ", storageIdentityResult.Evidence.Select(item => $"{item.Key}={item.Value}"));

        switch (storageIdentityResult.Outcome)
        {
            case IdentificationOutcome.NotApplicable:
                _logger.LogDebug("Storage identification not applicable. Detail: {Detail}. Evidence: {Evidence}", storageIdentityResult.Detail, evidenceString);
                break;

            case IdentificationOutcome.Unreachable:
                _logger.LogDebug("Storage identification unreachable. Detail: {Detail}. Evidence: {Evidence}", storageIdentityResult.Detail, evidenceString);
                break;
        }
    }

    /// <summary>
    /// Processes the path to extract a valid root (e.g., "C:\" or "/").
    /// Uses Path.GetPathRoot for robust cross-platform support.
    /// </summary>
    private static (StorageRoot? root, string label) ProcessPath(string fullPath)
    {
        // Path.GetPathRoot returns null for a null or effectively empty path, which becomes the
        // ArgumentException here.
        var root = new StorageRoot(Path.GetPathRoot(fullPath) ?? throw new ArgumentException("Path must have a root directory.", nameof(fullPath)));

        var volumeLabel = new DriveInfo((string)root).VolumeLabel;
        // Volumes with no label get the fixed label UNTITLED.
        var label = string.IsNullOrEmpty(volumeLabel) ? "UNTITLED" : volumeLabel;

        return (root, label);
    }
}
