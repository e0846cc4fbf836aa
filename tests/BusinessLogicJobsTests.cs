/*
 * Runs each business-logic job end to end through the shared BusinessLogicHost fixture: a test
 * makes its own ffmpeg clip folder, sends commands and queries to the host's registered handlers,
 * waits for the job manager to settle, then checks the database, thumbnails, embeddings or
 * settings. All tests share one host and one database, so they belong to the BusinessLogic
 * collection, which runs them one at a time, and each must tolerate items left by the others;
 * ItemsIn narrows results to the test's own folder. Tests that pause the metadata job selector
 * resume it in a finally block, so later tests are not left stalled. The download test builds
 * short-lived hosts of its own, with a replaced download description and a local HTTP server.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using BusinessLogic.Features.Collections;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Features.Items;
using BusinessLogic.Features.Items.AddChecksum;
using BusinessLogic.Features.Items.UpdatePosterThumbnail;
using BusinessLogic.Features.Metadata;
using BusinessLogic.Features.Storages;
using BusinessLogic.Features.Tags;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.Notifications.Volumes;
using BusinessLogic.RequiredDownloads;
using DataAccess.Interfaces;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Exceptions;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Tests;

/// <summary>One test per job of the business logic, each through the program's own handlers, jobs and registrations.</summary>
[Collection(BusinessLogicCollection.Name)]
public sealed class BusinessLogicJobsTests(BusinessLogicHost host)
{
    /// <summary>
    /// The set of item jobs that a fully processed item reports in ProcessedJobs; the tests compare
    /// against it with Assert.Equal, so a job missing on either side fails.
    /// </summary>
    private static readonly ProcessedItemJobs All = ProcessedItemJobsDefinitions.RequiredProcessedJobs;

    [Fact]
    public async Task Initialise_migrates_the_database_with_a_backup_refuses_a_newer_one_and_runs_app_migrations()
    {
        // The fixture's InitializeAsync has already run InitializeCommand against this same
        // database, so every migration must show as applied, a backup copy must exist beside it,
        // and the running version must be recorded as the build version.
        using var context = host.Services.GetRequiredService<ICanopyContextFactory>().Create(AppInfo.GetDataAccessSettings());
        Assert.Equal(context.Database.GetMigrations(), await context.Database.GetAppliedMigrationsAsync());
        Assert.NotEmpty(Directory.GetFiles(AppInfo.AppDataFolder, "backup_*_Canopy.db"));
        Assert.Equal(AppInfo.ApplicationVersion, host.Settings.BuildVersion);

        // A history row whose id sorts after every real migration makes the database look as if a
        // newer release wrote it, so InitializeCommand has to refuse it. The finally block removes
        // the row even when the assert fails, because later tests reuse this database.
        await context.Database.ExecuteSqlRawAsync("INSERT INTO \"__EFMigrationsHistory\" VALUES ('29990101000000_FromANewerRelease', '10.0.0')");
        try { await Assert.ThrowsAsync<IncompatibleDatabaseVersionException>(() => host.Run(new InitializeCommand())); }
        finally { await context.Database.ExecuteSqlRawAsync("DELETE FROM \"__EFMigrationsHistory\" WHERE \"MigrationId\" LIKE '2999%'"); }

        // A catalogue last run by 26.1.2 with a thumbnail written without extension: 26.1.3 adds it, 26.1.4 makes it the poster.
        var identifier = ItemIdentifier.New;
        Directory.CreateDirectory(AppInfo.ThumbnailsFolderPath);
        File.WriteAllText(Path.Combine(AppInfo.ThumbnailsFolderPath, $"{identifier.Value}_0"), "jpeg");
        // Setting the build version back to 26.1.2 makes the app migrations of 26.1.3 and 26.1.4
        // apply. The extensionless thumbnail is written first because RunAsync acts on the files
        // that exist when it runs.
        host.Settings.SetBuildVersion(new Version(26, 1, 2));
        await host.Services.GetRequiredService<IAppMigrationSevice>().RunAsync(new Version(26, 1, 4));
        Assert.True(File.Exists(identifier.GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath).Path));
        Assert.Equal(new Version(26, 1, 4), host.Settings.BuildVersion);
    }

    [Fact]
    public async Task Adding_a_folder_catalogues_its_clips_and_records_failed_item_jobs()
    {
        var folder = BusinessLogicHost.MakeClips("add", "red", "green");
        // The broken file sorts first by name, so in the result items[0] is the broken one and
        // items[1..] are green and red.
        BusinessLogicHost.MakeBroken(folder);

        var (storage, items) = await host.AddFolder(folder);

        Assert.Equal(["broken", "green", "red"], items.Select(item => item.Name));
        // Only the metadata job is recorded as failed for the unreadable file.
        Assert.Equal(ProcessedItemJobs.MetadataJob, items[0].FailedJobs);
        var embeddings = host.Services.GetRequiredService<IEmbeddingRepository>();
        foreach (var item in items[1..])
        {
            Assert.Equal(All, item.ProcessedJobs);
            Assert.NotEmpty(item.DefaultMetadataFieldValues);
            Assert.True(File.Exists(item.Identifier.GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath).Path));
            Assert.True(item.ScrubCount > 0);
            Assert.All(item.Identifier.GetThumbnails(AppInfo.ThumbnailsFolderPath, item.ScrubCount), t => Assert.True(File.Exists(t.Path)));
            // Each real clip needs a stored embedding for every pooling type, each 768 wide, which
            // is the width the model script gives pooler_output.
            foreach (var pooling in Enum.GetValues<PoolingType>())
                Assert.Equal(768, (await embeddings.GetEmbeddingAsync(AppInfo.GetVectorStoreSettings(), item.Identifier, pooling))!.Length);
        }
        Assert.True(await host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(storage.Identifier)));
    }

    [Fact]
    public async Task Scanning_for_changes_adds_new_clips_and_marks_removed_ones_missing_and_deleting_the_storage_removes_all()
    {
        var folder = BusinessLogicHost.MakeClips("scan", "red");
        var (storage, _) = await host.AddFolder(folder);
        // Removing red and adding blue while the storage is catalogued gives the scan one vanished
        // and one new file to find.
        File.Delete(Path.Combine(folder, "red.mp4"));
        BusinessLogicHost.MakeClip(Path.Combine(folder, "blue.mp4"), "blue");

        await host.Run(new ScanForChangesCommand(storage));
        await host.WaitIdle();

        var after = await host.ItemsIn(storage, folder);
        // Red is still listed, sorted after blue, but its only storage item is marked MISSING;
        // blue, found by the scan, goes through every job.
        Assert.Equal(["blue", "red"], after.Select(item => item.Name));
        Assert.Equal(FileState.MISSING, after[1].StorageItems.Single().FileState);
        Assert.Equal(All, after[0].ProcessedJobs);

        await host.Run(new DeleteStorageCommand(storage.Id));

        Assert.DoesNotContain(await host.Ask<GetAllStoragesQuery, IEnumerable<StorageModel>>(new GetAllStoragesQuery()), s => s.Id == storage.Id);
        Assert.Empty(await host.ItemsIn(storage, folder));
        // Deleting the storage also removes blue's thumbnail folder and its stored embedding, not
        // only the database rows.
        Assert.False(Directory.Exists(BusinessLogicHost.ThumbnailFolder(after[0])));
        Assert.Null(await host.Services.GetRequiredService<IEmbeddingRepository>()
            .GetEmbeddingAsync(AppInfo.GetVectorStoreSettings(), after[0].Identifier, PoolingType.Mean));
    }

    [Fact]
    public async Task Deleting_a_storage_cancels_and_removes_its_jobs()
    {
        var folder = BusinessLogicHost.MakeClips("delete-busy", "red", "green");
        var selector = host.Services.GetRequiredService<IJobSelector<MetadataJob>>();
        // While the selector is paused, the metadata jobs can become active but do not run, so the
        // delete always meets them in progress.
        selector.Pause();
        try
        {
            var storage = await host.Run<AddOrUpdateStorageCommand, StorageModel>(new AddOrUpdateStorageCommand(folder));
            await Until(() => host.Jobs.GetAllJobs().GetActiveJobs().Any(job => job.JobDefinition is MetadataJob));

            await host.Run(new DeleteStorageCommand(storage.Id));

            // The cancelled metadata jobs are removed; the jobs after them are left blocked, none runs.
            Assert.DoesNotContain(host.Jobs.GetAllJobs(), job => job.GetRelatedStorageIds().Contains(storage.Id) && (job.IsActive || job.JobDefinition is MetadataJob));
        }
        finally { selector.Resume(); }
        // Waiting here lets the jobs of the deleted storage settle before the next test starts on
        // the shared job manager.
        await host.WaitIdle();
    }

    [Fact]
    public async Task Hiding_unhiding_reprocessing_and_setting_the_poster_from_a_scrub_frame()
    {
        var (storage, items) = await host.AddFolder(BusinessLogicHost.MakeClips("hide", "red"));
        var item = items.Single();

        await host.Run(new HideItemCommand(item.Id));
        Assert.True((await host.Reload(storage, item)).IsHidden);
        await host.Run(new UnhideItemCommand(item.Id));
        Assert.False((await host.Reload(storage, item)).IsHidden);

        var poster = item.Identifier.GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath).Path;
        // Overwriting the poster with text shows whether reprocessing really writes it again
        // instead of keeping the existing file.
        File.WriteAllText(poster, "stale");
        await host.Run(new ReprocessItemsCommand(storage, [item]));
        await host.WaitIdle();
        item = await host.Reload(storage, item);
        Assert.Equal(All, item.ProcessedJobs);
        Assert.NotEqual("stale", File.ReadAllText(poster));

        // The last scrub frame, e.g. 19 when ScrubCount is 20. The poster must become a
        // byte-for-byte copy of that frame's thumbnail.
        var frame = item.ScrubCount - 1;
        await host.Run(new UpdatePosterThumbnailCommand(item, frame));
        Assert.Equal(frame, (await host.Reload(storage, item)).PosterThumbnailIndex);
        Assert.Equal(File.ReadAllBytes(item.Identifier.GetThumbnailFilePath(AppInfo.ThumbnailsFolderPath, frame).Path), File.ReadAllBytes(poster));
    }

    [Fact]
    public async Task Collections_are_created_renamed_filled_emptied_and_deleted()
    {
        var (_, items) = await host.AddFolder(BusinessLogicHost.MakeClips("collections", "red", "green"));
        var ids = items.Select(item => item.Id).ToArray();

        var trip = await host.Run<CreateCollectionCommand, CollectionModel>(new CreateCollectionCommand("Trip"));
        var other = await host.Run<CreateCollectionCommand, CollectionModel>(new CreateCollectionCommand("Other"));
        Assert.Equal("Road trip", (await host.Run<RenameCollectionCommand, CollectionModel>(new RenameCollectionCommand(trip.Id, "Road trip"))).Name);
        // A name taken already, in any case, is refused as the collections view expects it: an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Run<RenameCollectionCommand, CollectionModel>(new RenameCollectionCommand(other.Id, "ROAD TRIP")));
        await Assert.ThrowsAsync<ArgumentException>(() => host.Run<CreateCollectionCommand, CollectionModel>(new CreateCollectionCommand("other")));

        // The list repeats ids[0]; the result must still be equivalent to the two distinct ids.
        Assert.Equivalent(ids, (await host.Run<AddItemsToCollectionCommand, CollectionModel>(new AddItemsToCollectionCommand(trip.Id, [.. ids, ids[0]]))).ItemIds);
        // After removing ids[0], exactly ids[1] is left.
        Assert.Equal([ids[1]], (await host.Run<RemoveItemsFromCollectionCommand, CollectionModel>(new RemoveItemsFromCollectionCommand(trip.Id, [ids[0]]))).ItemIds);

        await host.Run(new DeleteCollectionCommand(trip.Id));
        var names = (await host.Ask<GetAllCollectionsQuery, IEnumerable<CollectionModel>>(new GetAllCollectionsQuery())).Select(c => c.Name);
        Assert.Contains("Other", names);
        Assert.DoesNotContain("Road trip", names);
    }

    [Fact]
    public async Task Tags_and_custom_metadata_values_are_added_updated_and_deleted()
    {
        var (storage, items) = await host.AddFolder(BusinessLogicHost.MakeClips("tags", "red"));
        var item = items.Single();

        var tag = new ItemTagModel(TagId.Default, item.Id, TagType.USERCREATED, new TagModel(TagId.Default, "sunset"));
        // The command returns the tags as stored, and those, not the model built above, are what
        // DeleteItemTagsCommand is given.
        var added = await host.Run<AddOrUpdateItemTagsCommand, IEnumerable<ItemTagModel>>(new AddOrUpdateItemTagsCommand(item.Id, [tag]));
        Assert.Equal(["sunset"], (await host.Reload(storage, item)).ItemTags.Select(t => t.Tag.Value));
        await host.Run(new DeleteItemTagsCommand(item.Id, added));
        Assert.Empty((await host.Reload(storage, item)).ItemTags);

        // Writing the field "Scene" twice, first as 12 and then as 13, must leave a single value,
        // 13: a second write to the same field replaces the value instead of adding another.
        foreach (var value in new[] { "12", "13" })
            await host.Run<AddOrUpdateMetadataFieldValuesCommand, IEnumerable<MetadataFieldValueModel>>(
                new AddOrUpdateMetadataFieldValuesCommand(item.Id, [MetadataFieldValueModel.New("Scene", "Scene", value)]));
        var scene = Assert.Single((await host.Reload(storage, item)).CustomMetadataFieldValues);
        Assert.Equal(("Scene", "13"), (scene.MetadataField.Name, scene.Value));
        await host.Run(new DeleteMetadataFieldValuesCommand(item.Id, [scene.MetadataField]));
        Assert.Empty((await host.Reload(storage, item)).CustomMetadataFieldValues);
    }

    [Fact]
    public async Task Natural_language_search_ranks_clips_by_the_text_embedding_and_needs_the_model_files()
    {
        var (_, items) = await host.AddFolder(BusinessLogicHost.MakeClips("search", "blue", "green", "red"));

        // With the model script, the red token sums to (1, -1, -1) in the first three places, and
        // pad and end-of-sentence rows are zero, so they add nothing. A red clip's mean colour
        // leans along the first place, giving a positive cosine with the query, while green and
        // blue clips come out negative.
        var found = await host.Ask<SearchEmbeddingsQuery, IReadOnlyList<ItemIdentifier>>(new SearchEmbeddingsQuery("red", 200, host.Settings.SearchPoolingType));
        // Red clips of other tests score the same; green and blue ones fall under the threshold.
        Assert.Contains(items.Single(i => i.Name == "red").Identifier, found);
        Assert.DoesNotContain(items.Single(i => i.Name == "green").Identifier, found);
        Assert.DoesNotContain(items.Single(i => i.Name == "blue").Identifier, found);

        // With the model folder moved away, the search returns an empty list instead of throwing;
        // the finally block puts the folder back for the other tests.
        var moved = SigLip2.ModelDirectoryPath + ".away";
        Directory.Move(SigLip2.ModelDirectoryPath, moved);
        try { Assert.Empty(await host.Ask<SearchEmbeddingsQuery, IReadOnlyList<ItemIdentifier>>(new SearchEmbeddingsQuery("red", 200))); }
        finally { Directory.Move(moved, SigLip2.ModelDirectoryPath); }
    }

    [Fact]
    public async Task The_model_download_fails_for_an_unreachable_source_and_for_a_wrong_hash_and_keeps_a_complete_partial_file()
    {
        // Starting listeners on port 0 makes the system pick two free ports. Stopping both frees
        // them: nothing listens on the first afterwards, and the second is taken over by the
        // HttpListener.
        var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
        var (closedPort, port) = (Port(listeners[0]), Port(listeners[1]));
        foreach (var listener in listeners) listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The file is 13 bytes long, so any range asked for starts past its end.
                if (context.Request.Headers["Range"] != null) context.Response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                else await context.Response.OutputStream.WriteAsync("not the model"u8.ToArray());
                context.Response.Close();
            }
        });

        // Each call gets a new folder under clips, which the fixture deletes on disposal, and a
        // separate host whose keyed IRequiredDownloadInfo is registered after AddBusinessLogic, so
        // this registration wins when the keyed service is resolved. The expected size, 13, is the
        // length of "not the model".
        async Task<(IJob Job, string Target)> Download(string url, string sha256, string? partial = null)
        {
            var target = Path.Combine(BusinessLogicHost.Root, "clips", "download", Guid.NewGuid().ToString(), "vision_model.onnx");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (partial != null) File.WriteAllText(target + ".partial", partial);
            var info = new TestDownload([new RequiredDownloadFile(new Uri(url), sha256, target, 13)], Path.GetDirectoryName(target)!);
            using var downloads = BusinessLogicHost.Build(s => s.AddKeyedSingleton<IRequiredDownloadInfo>(RequiredDownloadInfoKey.SigLip2, info));
            await downloads.StartAsync();
            var jobs = downloads.Services.GetRequiredService<IJobManager>();
            var id = await jobs.AddJob(downloads.Services.GetRequiredService<DownloadSigLip2ModelJobFactory>()());

            // The job's final state is read only after it stops being active, for up to 60
            // seconds.
            await Until(() => !jobs.GetAllJobs().Single(j => j.Identifier == id).IsActive, 60);
            await downloads.StopAsync();
            return (jobs.GetAllJobs().Single(j => j.Identifier == id), target);
        }

        // The first address refuses the connection; the second serves the 13-byte body. Both jobs
        // must end faulted and leave the folder empty, with neither the model nor a partial file.
        foreach (var url in new[] { $"http://127.0.0.1:{closedPort}/vision_model.onnx", $"http://127.0.0.1:{port}/vision_model.onnx" })
        {
            var (job, target) = await Download(url, new string('0', 64));
            Assert.IsType<FaultedJob>(job);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
        }

        // A call stopped after the last byte but before the move leaves the whole file as the partial one.
        var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("not the model"u8)).ToLowerInvariant();
        // The partial file already holds all 13 bytes and the hash is the body's own. If the job
        // asks for the rest with a Range header, the server answers 416, and the job still has to
        // complete and move the partial file into place.
        var (completed, model) = await Download($"http://127.0.0.1:{port}/vision_model.onnx", sha256, "not the model");
        Assert.IsType<CompletedJob>(completed);
        Assert.Equal("not the model", File.ReadAllText(model));
        server.Stop();
    }

    [Fact]
    public async Task Volume_notifications_take_a_storage_offline_stopping_its_jobs_and_back_online_resuming_them()
    {
        var folder = BusinessLogicHost.MakeClips("volume", "red", "green");
        var bus = host.Services.GetRequiredService<INotificationBus>();
        var selector = host.Services.GetRequiredService<IJobSelector<MetadataJob>>();
        StorageModel storage;
        selector.Pause();
        try
        {
            storage = await host.Run<AddOrUpdateStorageCommand, StorageModel>(new AddOrUpdateStorageCommand(folder));
            // Both clips' metadata jobs must be active before the unmount, so that it has running
            // jobs to stop.
            await Until(() => host.Jobs.GetAllJobs().GetActiveJobs().Count(job => job.JobDefinition is MetadataJob) == 2);

            // The notification names the root "/"; the test expects it to cancel every cancellable
            // job of the storage and report the storage as offline.
            await bus.PublishAsync(new VolumeUnmountedNotification(new StorageRoot("/")));
            await Until(() => !host.Jobs.GetActiveCancellableJobsForStorage(storage.Id).Any());
            Assert.False(await host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(storage.Identifier)));
        }
        finally { selector.Resume(); }

        await bus.PublishAsync(new VolumeMountedNotification(new StorageRoot("/")));
        // After the mount notification, the cancelled work must run again until every item reports
        // all jobs, with up to 120 seconds allowed.
        await Until(() => host.ItemsIn(storage, folder).Result.All(item => item.ProcessedJobs == All), 120);
        Assert.True(await host.Ask<GetStorageStateCommand, bool>(new GetStorageStateCommand(storage.Identifier)));
        await host.WaitIdle();
    }

    [Fact]
    public async Task The_checksum_job_stores_asset_and_storage_item_checksums()
    {
        var (storage, items) = await host.AddFolder(BusinessLogicHost.MakeClips("checksum", "red"));

        // The checksum job runs on its own here, after the folder's other jobs have finished. It
        // must fill in both the storage item's checksum and the asset's.
        await host.Run(new AddChecksumCommand(storage, items[0]));
        await host.WaitIdle();

        var item = await host.Reload(storage, items[0]);
        Assert.NotNull(item.StorageItems.Single().Checksum);
        Assert.NotNull(item.Assets.Single().Checksum);
    }

    /// <summary>
    /// Port 0 asks the system for any free port; the chosen port is read back from the started
    /// listener.
    /// </summary>
    private static int Port(TcpListener listener)
    {
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Polls every 50 ms. Only the delays are counted, not the time spent evaluating the condition,
    /// so with the default 30 seconds the TimeoutException comes after 601 delays or later.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > seconds * 1000) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// A minimal download description: the file list and folder come from the test, and the display
    /// name is fixed.
    /// </summary>
    private sealed record TestDownload(IReadOnlyList<RequiredDownloadFile> Files, string DownloadDirectoryPath) : IRequiredDownloadInfo
    {
        public string DownloadName => "test model";
    }
}
