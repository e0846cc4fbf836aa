/*
 * Tracks each storage root's identifier and readiness in a concurrent map, and publishes a
 * StorageStateChangedNotification whenever an identifier's ready state flips. InitializeAsync
 * rescans all drives, removing vanished roots and adding or refreshing found ones; the volume
 * handler calls the same add and remove methods for single roots. Identifiers come from the
 * enabled-file service, falling back to volume identification when none is read. GetStorageRoot
 * maps an identifier back to a tracked root.
 */
using System.Collections.Concurrent;
using BusinessLogic.Behaviours;
using BusinessLogic.Interfaces;
using BusinessLogic.Models;
using BusinessLogic.Notifications.Storages;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Hardware.StorageIdentification;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Services;

public class StorageService : IStorageService, IDisposable
{
    /// <summary>
    /// Values are replaced by new StorageData objects on update, so the previous value fetched
    /// beforehand stays available for comparison.
    /// </summary>
    private readonly ConcurrentDictionary<StorageRoot, StorageData> _storages;
    private readonly IEnabledFileService _enabledFileService;
    private readonly IStorageIdentificationService _storageIdentificationService;
    private readonly INotificationBus _notificationBus;
    private readonly ILogger<StorageService> _logger;
    /// <summary>
    /// Guards only full rescans; single add and remove calls do not take it.
    /// </summary>
    private readonly SemaphoreSlim _scanSemaphore;

    public StorageService(IEnabledFileService enabledFileService, IStorageIdentificationService storageIdentificationService, INotificationBus notificationBus, ILogger<StorageService> logger)
    {
        _storages = new();
        _enabledFileService = enabledFileService;
        _storageIdentificationService = storageIdentificationService;
        _notificationBus = notificationBus;
        _logger = logger;
        _scanSemaphore = new(1, 1); // Binary Semaphore -> mutex
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With a zero timeout, a call made while a rescan is running returns at once instead of
        // queueing.
        if (!await _scanSemaphore.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return;

        try
        {
            var discoveredRoots = GetStorageRoots().ToHashSet();

            // ToList materialises the stale roots before removal changes the dictionary.
            foreach (var root in _storages.Keys.Except(discoveredRoots).ToList())
                await RemoveStorageAsync(root, cancellationToken).ConfigureAwait(false);

            // Known roots are re-read too, so changed identifiers or readiness are picked up.
            foreach (var root in discoveredRoots)
                await AddOrUpdateStorageAsync(root, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _scanSemaphore.Release();
        }
    }

    public void Deinitialize()
    {
        // Clears without publishing, so listeners hear nothing about the dropped storages.
        _storages.Clear();
    }

    public async Task AddOrUpdateStorageAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An untracked root gives null, which Option.Some turns into None, so a first add compares
        // against no previous state.
        Option<StorageData> previousStorageDataOption = Option.Some(_storages.GetValueOrDefault(storageRoot));

        var storageData = await CreateStorageDataAsync(storageRoot, cancellationToken).ConfigureAwait(false);

        // The update factory ignores the existing value and always stores the new data.
        _storages.AddOrUpdate(storageRoot, storageData, (_, _) => storageData);

        _logger.LogInformation("Storage added or updated: {StorageRoot}", storageRoot);

        await PublishStorageStateChangeAsync(storageRoot, previousStorageDataOption, Option.Some(storageData),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveStorageAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An untracked root returns quietly and publishes nothing.
        if (!_storages.TryRemove(storageRoot, out StorageData? storageData)) return;

        _logger.LogInformation("Storage removed: {StorageRoot}", storageRoot);

        await PublishStorageStateChangeAsync(storageRoot, Option.Some(storageData), Option.None<StorageData>(),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// If several roots hold the identifier, enumeration order decides which is returned.
    /// </summary>
    public Option<StorageRoot> GetStorageRoot(StorageIdentifier storageIdentifier)
    {
        // When no drive matches, FirstOrDefault returns null, which Option.Some turns into None.
        return Option.Some(_storages
            .Where(kvp => kvp.Value.EnabledFileData.HasIdentifier(storageIdentifier))
            .Select(kvp => kvp.Key)
            .FirstOrDefault()!);
    }

    internal static IEnumerable<StorageRoot> GetStorageRoots()
    {
        // Lists every drive the system reports; readiness is decided later by Directory.Exists.
        return DriveInfo.GetDrives()
            .Select(driveInfo => new StorageRoot(driveInfo.RootDirectory.FullName));
    }
    
    private async Task<StorageData> CreateStorageDataAsync(StorageRoot storageRoot, CancellationToken cancellationToken = default)
    {
        Option<EnabledFileData> enabledFileDataOption =
            await _enabledFileService.ReadAsync(storageRoot, cancellationToken).ConfigureAwait(false);

        // Volume identification runs only when no enabled file was read; a blank identifier or a
        // different outcome leaves the data as None.
        if (enabledFileDataOption is None<EnabledFileData>)
        {
            var result = await _storageIdentificationService.IdentifyAsync(storageRoot.Path, cancellationToken).ConfigureAwait(false);

            if (result.Outcome == IdentificationOutcome.VolumeIdentity &&
                !string.IsNullOrWhiteSpace(result.Identity?.Identifier))
            {
                enabledFileDataOption = Option.Some(new EnabledFileData(
                    new StorageIdentifier(result.Identity.Identifier)));
            }
        }

        // IsReady records whether the root directory exists right now.
        return new StorageData(enabledFileDataOption, Directory.Exists(storageRoot.Path));
    }

    private async Task PublishStorageStateChangeAsync(StorageRoot storageRoot,
        Option<StorageData> previousDataOption, Option<StorageData> currentDataOption,
        CancellationToken cancellationToken)
    {
        // Old and new identifiers are both collected so that a changed identifier is reported on
        // both sides. For example, A ready before and B ready now makes A go true to false
        // (published with None) and B go false to true (published with the root).
        var identifiers = new List<StorageIdentifier>();

        if (previousDataOption is Some<StorageData>(
            {
                EnabledFileData: Some<EnabledFileData>(var previousEfd)
            }))

            identifiers.Add(previousEfd.StorageIdentifier);

        if (currentDataOption is Some<StorageData>(
            {
                EnabledFileData: Some<EnabledFileData>(var currentEfd)
            }))

            identifiers.Add(currentEfd.StorageIdentifier);

        // Distinct stops an unchanged identifier from being evaluated twice; if it was ready
        // before and after, nothing is published.
        foreach (StorageIdentifier identifier in identifiers.Distinct())
        {
            // A state is true only when that snapshot holds this identifier and was ready.
            bool previousState = previousDataOption is Some<StorageData>(var previousStorageData)
                                 && previousStorageData.EnabledFileData.HasIdentifier(identifier)
                                 && previousStorageData.IsReady;

            bool currentState = currentDataOption is Some<StorageData>(var currentStorageData)
                                && currentStorageData.EnabledFileData.HasIdentifier(identifier)
                                && currentStorageData.IsReady;

            if (previousState != currentState)
                await _notificationBus.PublishAsync(new StorageStateChangedNotification(identifier,
                    currentState ? Option.Some(storageRoot) : Option.None<StorageRoot>()), cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Only the semaphore is released.
        _scanSemaphore.Dispose();
    }
}
