/*
 * Queues scan jobs for the locations of one storage. The handler loads the storage's locations
 * from the repository and resolves the storage root through the storage service. For each location
 * whose directory exists, it builds a scan job with the factory delegate and adds it to the job
 * manager. It returns early with a warning when there are no locations or no root, and it skips
 * missing directories one at a time.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using DataAccess.Repositories;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace BusinessLogic.Features.Storages
{
    public sealed record ScanForChangesCommand(StorageModel StorageModel) : ICommand;

    public sealed class ScanForChangesCommandHandler : ICommandHandler<ScanForChangesCommand>
    {
        private readonly IStorageService _storageService;
        private readonly ILocationRepository _locationRepository;
        private readonly ILogger<ScanForChangesCommandHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly ScanJobFactory _scanJobFactory;

        public ScanForChangesCommandHandler(
            IStorageService storageService,
            ILocationRepository locationRepository,
            ILogger<ScanForChangesCommandHandler> logger,
            IJobManager jobManager,
            ScanJobFactory scanJobFactory)
        {
            _storageService = storageService;
            _locationRepository = locationRepository;
            _logger = logger;
            _jobManager = jobManager;
            _scanJobFactory = scanJobFactory;
        }

        public async Task Handle(ScanForChangesCommand command,
            CancellationToken cancellationToken = default)
        {
            var storageModel = command.StorageModel;

            var locations = await _locationRepository.GetLocationsByStorageIdAsync(
                    storageId: storageModel.Id,
                    cancellationToken)
                .ConfigureAwait(false);

            // A null or empty result ends the command before the storage root is looked up, so
            // nothing is queued.
            if (locations == null || !locations.Any())
            {
                _logger.LogWarning("No locations found for storage {StorageId}", storageModel.Id);
                return;
            }

            // The pattern tests for Some and extracts the root in one step; any other Option case
            // stops the command.
            if (_storageService.GetStorageRoot(storageModel.Identifier) is not Some<StorageRoot>(var storageRoot))
            {
                _logger.LogWarning("Storage root not found for identifier {Identifier}", storageModel.Identifier);
                return;
            }

            foreach (var location in locations)
            {
                // The stored location path is joined under the storage root after explicit string
                // conversions; under Path.Combine, a rooted second part replaces the root
                // entirely.
                var locationPath = Path.Combine((string)storageRoot, (string)new PlatformPath(location.LocationPath));

                if (!Directory.Exists(locationPath))
                {
                    _logger.LogWarning("Location path does not exist: {Path}", locationPath);
                    continue;
                }

                var scanJob = _scanJobFactory(
                    storageRoot: storageRoot,
                    storageId: storageModel.Id,
                    platformPath: new PlatformPath(locationPath));

                // Jobs are added one at a time in location order, each awaited before the next; an
                // exception from AddJob ends the loop, so later locations get no job.
                await _jobManager.AddJob(scanJob).ConfigureAwait(false);
            }
        }
    }
}
