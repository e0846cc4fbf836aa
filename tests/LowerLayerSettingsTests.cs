/*
 * Exercises the Settings wrapper over a RegistrySettings provider kept under a fresh application
 * name, with defaults registered for the keys the tests touch. Values are set through Settings and
 * read back, and raw text is also written straight into the provider to see how Settings treats
 * what it finds stored. Together the tests show that out-of-range or blank values remove the key
 * so the registered default returns, that floats are stored as invariant text, that the SDK
 * instance count falls back to a sum, and how the thumbnail count table is chosen and validated.
 */
using Domain.Behaviours;
using Domain.Models;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using Xunit;

namespace Tests;

/// <summary>
/// Settings over the file-backed provider, registered with the program's defaults for the keys used.
/// </summary>
public sealed class LowerLayerSettingsTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives each test instance its own storage, since xUnit builds a new instance
    /// per test, so no test reads another's values.
    /// </summary>
    private readonly string _applicationName = $"LowerLayerTests-{Guid.NewGuid():N}";
    private readonly RegistrySettings _provider = new();
    private readonly Settings.Settings _settings;

    public LowerLayerSettingsTests()
    {
        _provider.Initialize(_applicationName);
        // These defaults are what the assertions expect once a key is gone: 0 for offset, 512 for
        // size and 1 for each job concurrency.
        _provider.AddSupportedSetting(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_OFFSET, 0);
        _provider.AddSupportedSetting(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_SIZE, 512);
        // Null defaults leave the table and threshold to fall back on values Settings supplies
        // itself, such as 0.05 for the threshold.
        _provider.AddSupportedSetting(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE, null);
        _provider.AddSupportedSetting(Settings.Settings.IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD, null);
        _provider.AddSupportedSetting(Settings.Settings.HERMES_METADATA_JOB_CONCURRENCY, 1);
        _provider.AddSupportedSetting(Settings.Settings.HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY, 1);
        _provider.AddSupportedSetting(Settings.Settings.HERMES_GENERATE_POSTER_THUMBNAIL_JOB_CONCURRENCY, 1);
        _settings = new Settings.Settings(_provider);
    }

    public void Dispose()
    {
        // Deletes, recursively, the folder named after this instance's application name under
        // ApplicationData, if it exists.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _applicationName);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void OutOfBoundsValues_DeleteTheKey_SoTheDefaultComesBack()
    {
        // 4096 is accepted and 5000 is not; after 1024, the rejected 200 reads back as 512 rather
        // than 1024, so a rejected value deletes the key instead of being ignored.
        _settings.SetGeneralSettingsThumbnailSize(4096);
        Assert.Equal(4096, _settings.GeneralSettingsThumbnailSize);
        _settings.SetGeneralSettingsThumbnailSize(5000);
        Assert.Equal(512, _settings.GeneralSettingsThumbnailSize);
        _settings.SetGeneralSettingsThumbnailSize(1024);
        _settings.SetGeneralSettingsThumbnailSize(200);
        Assert.Equal(512, _settings.GeneralSettingsThumbnailSize);

        // The offset follows the same rule: -1 is rejected and the default 0 is read, not the
        // earlier 3.
        _settings.SetGeneralSettingsThumbnailOffset(3);
        _settings.SetGeneralSettingsThumbnailOffset(-1);
        Assert.Equal(0, _settings.GeneralSettingsThumbnailOffset);

        // A whitespace-only path counts as empty and reads back as null.
        _settings.SetExportPdfReportImagePath("  ");
        Assert.Null(_settings.ExportPdfReportImagePath);
    }

    [Fact]
    public void FloatSettings_AreStoredInvariant_AndBadStoredTextIsDeletedOnRead()
    {
        // 0.25 is stored as the text "0.25" with a dot whatever the culture; 1.5 is out of range,
        // so the key is dropped and the fallback 0.05 is read.
        _settings.SetImageTextEmbeddingsMinThreshold(0.25f);
        Assert.Equal("0.25", _provider.GetValue<string>(Settings.Settings.IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD));
        _settings.SetImageTextEmbeddingsMinThreshold(1.5f);
        Assert.Equal(0.05f, _settings.ImageTextEmbeddingsMinThreshold);

        // A comma decimal separator fails the invariant parse: the read returns 0.05 and also
        // deletes the stored text, as the null raw read shows.
        _provider.SetValue(Settings.Settings.IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD, "0,3");
        Assert.Equal(0.05f, _settings.ImageTextEmbeddingsMinThreshold);
        Assert.Null(_provider.GetValue<string>(Settings.Settings.IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD));
    }

    [Fact]
    public void SdkInstances_FallBackToTheSumOfJobConcurrencies()
    {
        // With concurrencies 2 and 3 and the poster one left at its default 1, a stored "0" for
        // the cap falls back to 2 + 3 + 1 = 6.
        _provider.SetValue(Settings.Settings.HERMES_METADATA_JOB_CONCURRENCY, 2);
        _provider.SetValue(Settings.Settings.HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY, 3);
        _provider.SetValue(Settings.Settings.HERMES_MAX_CONCURRENT_SDK_INSTANCES, "0");

        Assert.Equal(6, _settings.HermesMaxConcurrentSdkInstances);
    }

    [Fact]
    public void ThumbnailCountTable_FallsBackToTheDefault_AndPicksTheSmallestCoveringRow()
    {
        var defaults = _settings.GeneralSettingsThumbnailCountTable;
        Assert.Equal(8, defaults.GetExpectedCount(45));
        Assert.Equal(16, defaults.GetExpectedCount(5000));

        // Rows are given out of order; lookup picks the smallest row covering the input: 60 gives
        // 3, 90 gives 8, 400 exceeds every row and still gives 8, and an empty table gives 1.
        _settings.SetGeneralSettingsThumbnailCountTable([new ThumbnailCountMapping(300, 8), new ThumbnailCountMapping(60, 3)]);
        var table = _settings.GeneralSettingsThumbnailCountTable;
        Assert.Equal(3, table.GetExpectedCount(60));
        Assert.Equal(8, table.GetExpectedCount(90));
        Assert.Equal(8, table.GetExpectedCount(400));
        Assert.Equal(1, Array.Empty<ThumbnailCountMapping>().GetExpectedCount(10));

        // An empty table reads back as the defaults.
        _settings.SetGeneralSettingsThumbnailCountTable([]);
        Assert.Equal(defaults, _settings.GeneralSettingsThumbnailCountTable);

        // The text "null" reads as the defaults but stays stored, while malformed "[{" reads as
        // the defaults and is deleted.
        _provider.SetValue(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE, "null");
        Assert.Equal(defaults, _settings.GeneralSettingsThumbnailCountTable);
        Assert.Equal("null", _provider.GetValue<string>(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE));

        _provider.SetValue(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE, "[{");
        Assert.Equal(defaults, _settings.GeneralSettingsThumbnailCountTable);
        Assert.Null(_provider.GetValue<string>(Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE));
    }
}
