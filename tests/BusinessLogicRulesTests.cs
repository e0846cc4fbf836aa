/*
 * Tests the business-logic rules against the shared host fixture of the collection. The rules are
 * service registration, failed-job blocking, folder deduplication, offline storages and the drive
 * marker file. Each test makes its own clip folder through the host helpers and drives commands
 * through host.Run or host.Ask. It then waits with WaitIdle or Until before asserting on the job
 * manager's list or on reloaded items. The host is shared across the collection, so the offline
 * test remounts the volume in a finally block and later tests see the storage online again.
 */
using Xunit;
using BusinessLogic.DependencyInjection;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Items.AddChecksum;
using BusinessLogic.Features.Storages;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.Notifications.Volumes;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using Microsoft.Extensions.DependencyInjection;
using static Tests.BusinessLogicJobsTests;

namespace Tests;

/// <summary>The rules the business-logic jobs rest on: job states, duplicates, offline storages, identifiers.</summary>
[Collection(BusinessLogicCollection.Name)]
public sealed class BusinessLogicRulesTests(BusinessLogicHost host)
{
    [Fact]
    public void Every_service_the_business_logic_registers_resolves()
    {
        // A fresh collection with the same registrations is built only to list the descriptors.
        // Every resolution goes through the running host's provider.
        var services = new ServiceCollection().AddLogging().AddBusinessLogic(host.Settings);
        // Open generic definitions are skipped because they cannot be resolved without type
        // arguments. Keyed services must be fetched with their key, because a plain lookup would
        // not find them.
        foreach (var descriptor in services.Where(d => !d.ServiceType.IsGenericTypeDefinition))
            Assert.NotNull(descriptor.IsKeyedService
                ? host.Services.GetRequiredKeyedService(descriptor.ServiceType, descriptor.ServiceKey)
                : host.Services.GetRequiredService(descriptor.ServiceType));
    }

    [Fact]
    public async Task A_failed_item_job_blocks_the_jobs_after_it_and_is_not_queued_again()
    {
        var folder = BusinessLogicHost.MakeClips("failed");
        // The folder is broken before it is added, so the first item's metadata job fails during
        // the initial add and processing.
        BusinessLogicHost.MakeBroken(folder);
        var (storage, items) = await host.AddFolder(folder);
        // This is a lambda, so each call re-reads the job manager. Jobs with no item id, or with
        // another item's id, are filtered out.
        var jobsOf = () => host.Jobs.GetAllJobs().Where(job => job.TryGetItemId() is Some<ItemId>(var id) && id == items[0].Id).ToList();

        // FailedJobs must equal exactly the metadata flag, not merely contain it.
        Assert.Equal(ProcessedItemJobs.MetadataJob, items[0].FailedJobs);
        Assert.IsType<FailedJob>(Assert.Single(jobsOf(), job => job.JobDefinition is MetadataJob));
        // This passes trivially when the item has no other jobs, because Assert.All accepts an
        // empty set.
        Assert.All(jobsOf().Where(job => job.JobDefinition is not MetadataJob), job => Assert.IsType<BlockedJob>(job));

        // A rescan must not enqueue anything new for an item with a recorded failure, so the job
        // count is compared before and after.
        var before = jobsOf().Count;
        await host.Run(new ScanForChangesCommand(storage));
        await host.WaitIdle();
        Assert.Equal(before, jobsOf().Count);
    }

    [Fact]
    public async Task A_folder_added_twice_is_one_location_and_folders_on_one_drive_share_one_storage()
    {
        var first = BusinessLogicHost.MakeClips("twice-a", "red");
        // Both folders lie under the same drive root "/", which is why one storage is expected for
        // both.
        var second = BusinessLogicHost.MakeClips("twice-b", "blue");
        var locations = host.Services.GetRequiredService<ILocationRepository>();

        var (storage, _) = await host.AddFolder(first);
        var (again, _) = await host.AddFolder(first);
        var (other, _) = await host.AddFolder(second);

        Assert.Equal(storage.Id, again.Id);
        Assert.Equal(storage.Id, other.Id);
        // Location paths are stored relative to the drive root, hence GetRelativePath("/", ...) in
        // the checks below.
        var paths = (await locations.GetLocationsByStorageIdAsync(storage.Id)).Select(l => l.LocationPath.Value).ToList();
        // Assert.Single with a value demands exactly one match, so adding the first folder twice
        // must not create a second location.
        Assert.Single(paths, Path.GetRelativePath("/", first));
        Assert.Single(paths, Path.GetRelativePath("/", second));
    }

    [Fact]
    public async Task An_offline_storage_is_not_reprocessed_scanned_or_hashed()
    {
        var (storage, items) = await host.AddFolder(BusinessLogicHost.MakeClips("offline", "green"));
        var bus = host.Services.GetRequiredService<INotificationBus>();
        await bus.PublishAsync(new VolumeUnmountedNotification(new StorageRoot("/")));
        // Unmounting root "/" takes the storage offline. Until polls until the state query reports
        // false; .Result blocks on the query task.
        await Until(() => !host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(storage.Identifier)).Result);
        try
        {
            var jobs = host.Jobs.GetAllJobs().Count;
            await host.Run(new ReprocessItemsCommand(storage, items));
            await host.Run(new ScanForChangesCommand(storage));
            // An unchanged job count shows that neither reprocessing nor scanning enqueued work
            // while the storage was offline.
            Assert.Equal(jobs, host.Jobs.GetAllJobs().Count);
            // ProcessedJobs still equals the required set, so the reprocess request did not reset
            // the item's progress.
            Assert.Equal(ProcessedItemJobsDefinitions.RequiredProcessedJobs, (await host.Reload(storage, items[0])).ProcessedJobs);
            Assert.IsType<None<StorageRoot>>(await host.Ask<GetStorageRootCommand, Option<StorageRoot>>(new GetStorageRootCommand(storage.Identifier)));

            await host.Run(new AddChecksumCommand(storage, items[0]));
            await host.WaitIdle();
            // A checksum request still creates a hashing job, but it fails because no root
            // resolves. Last picks the newest hashing job.
            var hashing = (FailedJob)host.Jobs.GetAllJobs().Last(job => job.JobDefinition is HashingJob);
            Assert.Equal(HashingJobFailureReason.StorageRootNotFound, ((HashingJobFailure)hashing.Failure).Reason);
        }
        finally
        {
            // The remount restores the shared host for the other tests in the collection, even
            // when an assertion above fails.
            await bus.PublishAsync(new VolumeMountedNotification(new StorageRoot("/")));
            await Until(() => host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(storage.Identifier)).Result);
            await host.WaitIdle();
        }
    }

    [Fact]
    public async Task A_drive_keeps_the_identifier_of_its_marker_file_which_is_healed_when_malformed()
    {
        var (storage, _) = await host.AddFolder(BusinessLogicHost.MakeClips("identifier"));
        Assert.Contains(storage.Identifier.ToString(), File.ReadAllText("/.CanopyEnabled/CanopyEnabled.json"));

        var enabledFiles = host.Services.GetRequiredService<IEnabledFileService>();
        var root = BusinessLogicHost.MakeClips("marker-root");
        Directory.CreateDirectory(Path.Combine(root, ".CanopyEnabled"));
        var marker = Path.Combine(root, ".CanopyEnabled", "CanopyEnabled.json");
        // The JSON is cut off after the identifier, to check that a malformed marker is still
        // read.
        File.WriteAllText(marker, "{ \"StorageIdentifier\": \"local-abc\", oops");

        var healed = Assert.IsType<Some<EnabledFileData>>(await enabledFiles.ReadAsync(new StorageRoot(root)));
        Assert.Equal(new StorageIdentifier("local-abc"), healed.Value.StorageIdentifier);
        // A second read returns an equal value, so the healed file reads back the same identifier.
        Assert.Equal(healed, await enabledFiles.ReadAsync(new StorageRoot(root)));
        // An identifier known only from a marker file does not make that root resolvable as a
        // storage.
        Assert.IsType<None<StorageRoot>>(await host.Ask<GetStorageRootCommand, Option<StorageRoot>>(new GetStorageRootCommand(new StorageIdentifier("local-abc"))));
    }
}
