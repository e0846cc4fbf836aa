/*
 * Runs a storage folder through the Hermes jobs for each mode on a fully built host. The folder
 * holds two clips generated with ffmpeg, a fake .mp4 and a text file. The mode setting is written
 * before the host is built because the service choice is fixed when it is constructed, then
 * deleted so that other hosts see the default. After one scan job is queued, the item repository
 * is polled every 200 ms, for up to two minutes, until every item has either a failure or all
 * three Hermes jobs processed. The host is then stopped and the names, metadata and thumbnail
 * files are asserted.
 */
using System.Diagnostics;
using BusinessLogic.DependencyInjection;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.Services;
using DataAccess.DependencyInjection;
using Domain.Behaviours;
using Domain.Constants;
using Domain.Interfaces.Repositories;
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Settings;
using Settings.DependencyInjection;
using UI.DependencyInjection;
using VectorStore.DependencyInjection;
using Xunit;

namespace Tests;

/// <summary>
/// A storage folder through the Hermes jobs as the program chains them: scan, then (through the job notifications)
/// add-or-update, metadata, poster and scrub thumbnails, on the ffprobe/ffmpeg stand-in, in CLI and SDK mode.
/// </summary>
[Collection(BusinessLogicCollection.Name)]
public sealed class HermesJobsTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Scan_ProcessesTwoClips_AndAFileThatIsNoVideoFailsItsMetadataJob(bool sdk)
    {
        var mode = sdk ? "sdk" : "cli";
        var folder = Directory.CreateTempSubdirectory("hermes-jobs-").FullName;
        // This makes a 3 s, 320x240, 25 fps H.264 test pattern with one sine audio track.
        // -shortest ends the file at the shorter stream. These values reappear in the metadata
        // expected for clip a.
        Ffmpeg("-f", "lavfi", "-i", "testsrc=duration=3:size=320x240:rate=25", "-f", "lavfi", "-i", "sine=duration=3", "-shortest", Path.Combine(folder, $"{mode}_a.mp4"));
        Directory.CreateDirectory(Path.Combine(folder, "day2"));
        // This makes a 2 s ProRes clip at 30000/1001 fps with no audio, placed in the day2
        // subfolder to check nested item paths.
        Ffmpeg("-f", "lavfi", "-i", "testsrc2=duration=2:size=640x360:rate=30000/1001", "-c:v", "prores_ks", Path.Combine(folder, "day2", $"{mode}_b.mov"));
        // The fake .mp4 must become an item whose metadata job fails. The .txt file must not
        // become an item at all, since exactly three items are expected.
        File.WriteAllText(Path.Combine(folder, $"{mode}_bad.mp4"), "not a video");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a clip");

        var settingsProvider = new RegistrySettings();
        settingsProvider.InitializeSettingsProvider();
        settingsProvider.SetValue("HermesSDKEnabled", sdk);
        using var host = Host.CreateDefaultBuilder().ConfigureServices(services => services
                .AddSettings().AddDataAccess().AddVectorStore().AddBusinessLogic(new Settings.Settings(settingsProvider))
                .AddSingleton<ISettingsProvider>(settingsProvider).AddHermesController())
            .Build();
        await host.StartAsync();
        var services = host.Services;
        Assert.IsType(sdk ? typeof(HermesSdkService) : typeof(HermesCliService), services.GetRequiredService<IHermesService>());
        // The mode is fixed once the service is made; the stored value goes again so that other hosts get the default.
        settingsProvider.DeleteValue("HermesSDKEnabled");
        // Only CLI mode needs the controller initialized here with the settings.
        if (!sdk)
            services.GetRequiredService<HermesController>().InitializeHermesController(services.GetRequiredService<ISettings>());
        var dataAccessSettings = AppInfo.GetDataAccessSettings();
        // Data access must be initialized before the storage repository is used.
        await services.GetRequiredService<IDataAccessService>().InitializeDataAccessAsync(dataAccessSettings);
        var storage = await services.GetRequiredService<IStorageRepository>()
            .AddStorageAsync(dataAccessSettings, new StorageModel(StorageId.Default, StorageIdentifier.New, mode, mode));

        var platformPath = new PlatformPath(folder);
        // Only the scan job is queued; the rest follows from it. The last argument is an empty
        // collection.
        await services.GetRequiredService<IJobManager>().AddJob(services.GetRequiredService<ScanJobFactory>()(platformPath.GetRoot(), storage.Id, platformPath, []));

        const ProcessedItemJobs hermesJobs = ProcessedItemJobs.MetadataJob | ProcessedItemJobs.GeneratePosterThumbnailJob | ProcessedItemJobs.GenerateThumbnailsJob;
        var itemRepository = services.GetRequiredService<IItemRepository>();
        ItemModel[] items = [];
        // The loop exits on success or after two minutes, whichever comes first. On timeout the
        // assertions below report what was reached.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromMinutes(2); await Task.Delay(200))
        {
            // Sorting by name gives the order a, b, bad, because "x_b" sorts before its extension
            // "x_bad". The destructuring below relies on that order.
            items = [.. (await itemRepository.GetItemsAsync(dataAccessSettings, [storage.Id])).OrderBy(item => item.Name)];
            // An item counts as settled once it has any failure or has all three Hermes flags set
            // in ProcessedJobs.
            if (items.Length == 3 && items.All(item => item.FailedJobs != ProcessedItemJobs.None || (item.ProcessedJobs & hermesJobs) == hermesJobs))
                break;
        }
        // The host is stopped before asserting, so no job keeps writing thumbnails or metadata
        // during the checks.
        await host.StopAsync();

        Assert.Equal([$"{mode}_a", $"{mode}_b", $"{mode}_bad"], items.Select(item => item.Name));
        var (a, b, bad) = (items[0], items[1], items[2]);
        // OR-ing the two failure masks and comparing with None checks both clips at once.
        Assert.Equal(ProcessedItemJobs.None, a.FailedJobs | b.FailedJobs);
        // Trailing separators are trimmed so that GetFileName yields the last folder segment,
        // "day2".
        Assert.Equal("day2", Path.GetFileName(b.StorageItems.Single().NormalizedItemPath.ToString().TrimEnd('/', '\\')));
        Assert.Equal(new Dictionary<string, string> { ["Duration"] = "3", ["Codec"] = "h264", ["HorizontalResolution"] = "320", ["VerticalResolution"] = "240", ["FPS"] = "25", ["AudioStreamCount"] = "1", ["IsRaw"] = "False" },
            Metadata(a, "Duration", "Codec", "HorizontalResolution", "VerticalResolution", "FPS", "AudioStreamCount", "IsRaw"));
        Assert.Equal(new Dictionary<string, string> { ["Codec"] = "prores", ["HorizontalResolution"] = "640", ["AudioStreamCount"] = "0" },
            Metadata(b, "Codec", "HorizontalResolution", "AudioStreamCount"));
        // 2 s at about 29.97 fps rounds up to 60 frames, and 60 × 1001 / 30000 = 2.002 s, which is
        // checked to two decimals.
        Assert.Equal(2.002, double.Parse(Metadata(b, "Duration")["Duration"], System.Globalization.CultureInfo.InvariantCulture), 2);
        foreach (var clip in new[] { a, b })
        {
            // Up to 10 s the default table asks for 4 scrub thumbnails; the poster is <guid>_p_0.jpg beside them.
            Assert.Equal(4, clip.ScrubCount);
            var files = Enumerable.Range(0, 4).Select(index => clip.Identifier.GetThumbnailFilePath(AppInfo.ThumbnailsFolderPath, index).Path)
                .Append(clip.Identifier.GetPosterThumbnailFilePath(AppInfo.ThumbnailsFolderPath).Path).ToList();
            // Each file must start with the JPEG start-of-image marker 0xFF 0xD8.
            Assert.All(files, file => Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(file)[..2]));
            // Five files means the four scrub thumbnails plus the poster and nothing else in the
            // item's folder.
            Assert.Equal(5, Directory.GetFiles(clip.Identifier.GetThumbnailFolderPath(AppInfo.ThumbnailsFolderPath)).Length);
        }
        Assert.True(bad.FailedJobs.HasFlag(ProcessedItemJobs.MetadataJob));
        Assert.Empty(bad.DefaultMetadataFieldValues);
        // A clip whose metadata failed gets no thumbnail folder at all.
        Assert.False(Directory.Exists(bad.Identifier.GetThumbnailFolderPath(AppInfo.ThumbnailsFolderPath)));
        Directory.Delete(folder, true);
    }

    private static Dictionary<string, string> Metadata(ItemModel item, params string[] names) =>
        item.DefaultMetadataFieldValues.Where(value => names.Contains(value.MetadataField.Name)).ToDictionary(value => value.MetadataField.Name, value => value.Value);

    private static void Ffmpeg(params string[] arguments)
    {
        // -nostdin keeps ffmpeg from reading the console, -v error limits output to errors and -y
        // overwrites existing files. A non-zero exit code fails the test.
        using var process = Process.Start("ffmpeg", ["-nostdin", "-v", "error", "-y", .. arguments])!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
