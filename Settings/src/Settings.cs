/*
 * Maps each preference to a fixed string key and reads or writes it through an injected
 * ISettingsProvider. No value is cached: every getter queries the provider on each access, so
 * changes made through the provider show up on the next read. Several setters delete the key
 * instead of storing an empty or out-of-range value. Several getters replace bad stored data with
 * a default, or with a floor of 1. When stored JSON or a stored float cannot be used, the getter
 * deletes the key, so later reads return the default without parsing the same bad text again.
 */
using Domain.Constants;
using Domain.Models;
using Domain.Types;
using System.Globalization;
using System.IO;
using System.Text.Json;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;

namespace Settings;

public class Settings : ISettings {
  /// <summary>
  /// The only instance state; all settings live behind this provider, so instances sharing one
  /// provider see the same values.
  /// </summary>
  private readonly ISettingsProvider _settingsProvider;
  /// <summary>
  /// Used whenever no usable table is stored; the first values rise from 10 and end at
  /// double.MaxValue.
  /// </summary>
  private static readonly IReadOnlyList<ThumbnailCountMapping> DefaultThumbnailCountTable = [
    new ThumbnailCountMapping(10, 4),
    new ThumbnailCountMapping(30, 6),
    new ThumbnailCountMapping(90, 8),
    new ThumbnailCountMapping(300, 12),
    new ThumbnailCountMapping(1200, 12),
    new ThumbnailCountMapping(double.MaxValue, 16)
  ];

  public Settings(ISettingsProvider settingsProvider) {
    _settingsProvider = settingsProvider;
  }

  /// <summary>
  /// Static, provider-independent WebView2 data folders under the app data folder, for example
  /// AppDataFolder/Cache/ClipViewer.
  /// </summary>
  public static string ClipViewerWebView2UserDataFolder => Path.Combine(AppInfo.AppDataFolder, "Cache", "ClipViewer");
  public static string ReleaseNotesWebView2UserDataFolder => Path.Combine(AppInfo.AppDataFolder, "Cache", "ReleaseNotes");

  /// <summary>
  /// Prefixes are joined into key strings at compile time, e.g. "AppStateHasEverLaunched"; changing
  /// a key string makes reads look under a different key, so values stored under the old key are no
  /// longer found.
  /// </summary>
  private const string APP_STATE_SETTINGS_PREFIX = "AppState";
  public const string APP_STATE_SETTINGS_HAS_EVER_LAUNCHED = $"{APP_STATE_SETTINGS_PREFIX}HasEverLaunched";
  public bool HasEverLaunched => _settingsProvider.GetValue<bool>(APP_STATE_SETTINGS_HAS_EVER_LAUNCHED);
  public void SetHasEverLaunched(bool value) => _settingsProvider.SetValue(APP_STATE_SETTINGS_HAS_EVER_LAUNCHED, value);

  public const string BUILD_VERSION = "BuildVersion";
  /// <summary>
  /// Stored as Version.ToString text; a missing or unparsable value makes TryParse fail and the
  /// property returns null.
  /// </summary>
  public Version? BuildVersion => Version.TryParse(_settingsProvider.GetValue<string>(BUILD_VERSION), out Version? version) ? version : null;
  public void SetBuildVersion(Version value) => _settingsProvider.SetValue(BUILD_VERSION, value.ToString());

  public const string APP_STATE_SETTINGS_HAS_ACCEPTED_IMAGE_TEXT_EMBEDDINGS_MODEL_DOWNLOAD = $"{APP_STATE_SETTINGS_PREFIX}HasAcceptedImageTextEmbeddingsModelDownload";
  public bool HasAcceptedImageTextEmbeddingsModelDownload => _settingsProvider.GetValue<bool>(APP_STATE_SETTINGS_HAS_ACCEPTED_IMAGE_TEXT_EMBEDDINGS_MODEL_DOWNLOAD);
  public void SetHasAcceptedImageTextEmbeddingsModelDownload(bool value) => _settingsProvider.SetValue(APP_STATE_SETTINGS_HAS_ACCEPTED_IMAGE_TEXT_EMBEDDINGS_MODEL_DOWNLOAD, value);

  public const bool APP_STATE_SETTINGS_HAS_EVER_LAUNCHED_DEFAULT = false;
  public const bool APP_STATE_SETTINGS_HAS_ACCEPTED_IMAGE_TEXT_EMBEDDINGS_MODEL_DOWNLOAD_DEFAULT = false;


  public const string SUPPRESS_REMOVE_STORAGE_CONFIRMATION = "SuppressRemoveStorageConfirmation";
  public bool SuppressRemoveStorageConfirmation => _settingsProvider.GetValue<bool>(SUPPRESS_REMOVE_STORAGE_CONFIRMATION);
  public void SetSuppressRemoveStorageConfirmation(bool value) => _settingsProvider.SetValue(SUPPRESS_REMOVE_STORAGE_CONFIRMATION, value);

  public const string SUPPRESS_REMOVE_COLLECTION_CONFIRMATION = "SuppressRemoveCollectionConfirmation";
  public bool SuppressRemoveCollectionConfirmation => _settingsProvider.GetValue<bool>(SUPPRESS_REMOVE_COLLECTION_CONFIRMATION);
  public void SetSuppressRemoveCollectionConfirmation(bool value) => _settingsProvider.SetValue(SUPPRESS_REMOVE_COLLECTION_CONFIRMATION, value);

  public const string SUPPRESS_HIDE_CLIP_CONFIRMATION = "SuppressHideClipConfirmation";
  public bool SuppressHideClipConfirmation => _settingsProvider.GetValue<bool>(SUPPRESS_HIDE_CLIP_CONFIRMATION);
  public void SetSuppressHideClipConfirmation(bool value) => _settingsProvider.SetValue(SUPPRESS_HIDE_CLIP_CONFIRMATION, value);

  public const string SUPPRESS_OFFLINE_DRAG_ALERT = "SuppressOfflineDragAlert";
  public bool SuppressOfflineDragAlert => _settingsProvider.GetValue<bool>(SUPPRESS_OFFLINE_DRAG_ALERT);
  public void SetSuppressOfflineDragAlert(bool value) => _settingsProvider.SetValue(SUPPRESS_OFFLINE_DRAG_ALERT, value);


  private const string GENERAL_SETTINGS_PREFIX = "GeneralSettings";
  public const string GENERAL_SETTINGS_THUMBNAIL_OFFSET = $"{GENERAL_SETTINGS_PREFIX}ThumbnailOffset";
  public int GeneralSettingsThumbnailOffset => _settingsProvider.GetValue<int>(GENERAL_SETTINGS_THUMBNAIL_OFFSET);
  /// <summary>
  /// Negative offsets remove the stored key instead of being written.
  /// </summary>
  public void SetGeneralSettingsThumbnailOffset(int value) => SetValueOrDeleteIf(GENERAL_SETTINGS_THUMBNAIL_OFFSET, value, v => v < 0);

  public const string GENERAL_SETTINGS_THUMBNAIL_SIZE = $"{GENERAL_SETTINGS_PREFIX}ThumbnailSize";
  public int GeneralSettingsThumbnailSize => _settingsProvider.GetValue<int>(GENERAL_SETTINGS_THUMBNAIL_SIZE);
  /// <summary>
  /// Only sizes from 256 to 4096 are stored: 512 is written, while 128 or 8192 deletes the key.
  /// </summary>
  public void SetGeneralSettingsThumbnailSize(int value) => SetValueOrDeleteIf(GENERAL_SETTINGS_THUMBNAIL_SIZE, value, v => v < 256 || v > 4096);

  public const string GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE = $"{GENERAL_SETTINGS_PREFIX}ThumbnailCountTable";
  /// <summary>
  /// Stored as a JSON array string rather than a typed value.
  /// </summary>
  public IReadOnlyList<ThumbnailCountMapping> GeneralSettingsThumbnailCountTable {
    get {
      string? json = _settingsProvider.GetValue<string>(GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE);
      if (string.IsNullOrWhiteSpace(json))
        return DefaultThumbnailCountTable;
      try {
        // Stored text "null" deserializes to null and yields the default table; "[]" yields an
        // empty list, which is returned as is.
        return JsonSerializer.Deserialize<List<ThumbnailCountMapping>>(json) ?? DefaultThumbnailCountTable;
      }
      catch {
        // Removing the unparsable text means the next read takes the whitespace branch and skips
        // deserialization.
        _settingsProvider.DeleteValue(GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE);
        return DefaultThumbnailCountTable;
      }
    }
  }
  /// <summary>
  /// An empty list is never written, so the getter sees no stored text and returns the default
  /// table.
  /// </summary>
  public void SetGeneralSettingsThumbnailCountTable(IReadOnlyList<ThumbnailCountMapping>? value) {
    if (value is null || value.Count == 0) {
      _settingsProvider.DeleteValue(GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE);
      return;
    }
    _settingsProvider.SetValue(GENERAL_SETTINGS_THUMBNAIL_COUNT_TABLE, JsonSerializer.Serialize(value));
  }

  public const int GENERAL_SETTINGS_THUMBNAIL_OFFSET_DEFAULT = 0;
  public const int GENERAL_SETTINGS_THUMBNAIL_SIZE_DEFAULT = 512;

  private const string EXPORT_PDF_REPORT_PREFIX = "ExportPdfReport";
  public const string EXPORT_PDF_REPORT_IMAGE_PATH = $"{EXPORT_PDF_REPORT_PREFIX}ImagePath";
  public string? ExportPdfReportImagePath => _settingsProvider.GetValue<string>(EXPORT_PDF_REPORT_IMAGE_PATH);
  /// <summary>
  /// The string.IsNullOrWhiteSpace method group is the delete predicate, so null, "" or "  " clear
  /// the key.
  /// </summary>
  public void SetExportPdfReportImagePath(string? value) => SetValueOrDeleteIf(EXPORT_PDF_REPORT_IMAGE_PATH, value, string.IsNullOrWhiteSpace);

  public const string EXPORT_PDF_REPORT_IS_LIGHT_MODE = $"{EXPORT_PDF_REPORT_PREFIX}IsLightMode";
  public bool ExportPdfReportIsLightMode => _settingsProvider.GetValue<bool>(EXPORT_PDF_REPORT_IS_LIGHT_MODE);
  public void SetExportPdfReportIsLightMode(bool value) => _settingsProvider.SetValue(EXPORT_PDF_REPORT_IS_LIGHT_MODE, value);
  public const bool EXPORT_PDF_REPORT_IS_LIGHT_MODE_DEFAULT = false;

  public const string HERMES_SDK_ENABLED = "HermesSDKEnabled";
  public bool HermesSDKEnabled => _settingsProvider.GetValue<bool>(HERMES_SDK_ENABLED);
  public void SetHermesSDKEnabled(bool value) => _settingsProvider.SetValue(HERMES_SDK_ENABLED, value);
  public const bool HERMES_SDK_ENABLED_DEFAULT = false;

  public const string HERMES_DEBUG_LOGGING_ENABLED = "HermesDebugLoggingEnabled";
  public bool HermesDebugLoggingEnabled => _settingsProvider.GetValue<bool>(HERMES_DEBUG_LOGGING_ENABLED);
  public const bool HERMES_DEBUG_LOGGING_ENABLED_DEFAULT = false;

  public const string HERMES_CLI_PARSING_TIMEOUT = "HermesCliParsingTimeout";
  public const string HERMES_CLI_PROCESSING_TIMEOUT = "HermesCliProcessingTimeout";
  public const int HERMES_CLI_PARSING_TIMEOUT_DEFAULT = 600;
  public const int HERMES_CLI_PROCESSING_TIMEOUT_DEFAULT = 30;
  /// <summary>
  /// Stored as whole seconds; 600 becomes a ten-minute TimeSpan and 30 becomes thirty seconds.
  /// </summary>
  public TimeSpan HermesCLIParsingTimeout => TimeSpan.FromSeconds(_settingsProvider.GetValue<int>(HERMES_CLI_PARSING_TIMEOUT));
  public TimeSpan HermesCLIProcessingTimeout => TimeSpan.FromSeconds(_settingsProvider.GetValue<int>(HERMES_CLI_PROCESSING_TIMEOUT));

  public const string HERMES_METADATA_JOB_CONCURRENCY = "HermesMetadataJobConcurrency";
  public const string HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY = "HermesGenerateThumbnailsJobConcurrency";
  public const string HERMES_GENERATE_POSTER_THUMBNAIL_JOB_CONCURRENCY = "HermesGeneratePosterThumbnailJobConcurrency";
  public const int HERMES_METADATA_JOB_CONCURRENCY_DEFAULT = 1;
  public const int HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY_DEFAULT = 1;
  public const int HERMES_GENERATE_POSTER_THUMBNAIL_JOB_CONCURRENCY_DEFAULT = 1;
  /// <summary>
  /// A stored 0 or negative count reads as 1, so callers always get at least one job slot.
  /// </summary>
  public int HermesMetadataJobConcurrency => Math.Max(1, _settingsProvider.GetValue<int>(HERMES_METADATA_JOB_CONCURRENCY));
  public int HermesGenerateThumbnailsJobConcurrency => Math.Max(1, _settingsProvider.GetValue<int>(HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY));
  public int HermesGeneratePosterThumbnailJobConcurrency => Math.Max(1, _settingsProvider.GetValue<int>(HERMES_GENERATE_POSTER_THUMBNAIL_JOB_CONCURRENCY));

  public const string HERMES_MAX_CONCURRENT_SDK_INSTANCES = "HermesMaxConcurrentSdkInstances";
  /// <summary>
  /// Read as a string so a value that is missing or not a number can be told apart from a valid
  /// one.
  /// </summary>
  public int HermesMaxConcurrentSdkInstances {
    get {
      string? value = _settingsProvider.GetValue<string>(HERMES_MAX_CONCURRENT_SDK_INSTANCES);
      // When no positive number is stored, this is the sum of the three job concurrencies, each at
      // least 1: with 2, 1 and 1 the result is 4, and with nothing stored for them it is at least
      // 3.
      return !int.TryParse(value, out int result) || result < 1 ?
        Math.Max(1, HermesMetadataJobConcurrency + HermesGeneratePosterThumbnailJobConcurrency + HermesGenerateThumbnailsJobConcurrency) :
        result;
    }
  }

  private const string EDIT_READY_INTEGRATION_PREFIX = "EditReadyIntegration";
  public const string EDIT_READY_INTEGRATION_ENABLED = $"{EDIT_READY_INTEGRATION_PREFIX}Enabled";
  public bool IsEditReadyIntegrationEnabled => _settingsProvider.GetValue<bool>(EDIT_READY_INTEGRATION_ENABLED);
  public void SetEditReadyIntegrationEnabled(bool value) => _settingsProvider.SetValue(EDIT_READY_INTEGRATION_ENABLED, value);
  public const bool EDIT_READY_INTEGRATION_ENABLED_DEFAULT = false;

  private const string IMAGE_TEXT_EMBEDDINGS_PREFIX = "ImageTextEmbeddings";
  public const string IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD = $"{IMAGE_TEXT_EMBEDDINGS_PREFIX}MinThreshold";
  public const string IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO = $"{IMAGE_TEXT_EMBEDDINGS_PREFIX}DynamicThresholdRatio";
  public const string SEARCH_POOLING_TYPE = $"{IMAGE_TEXT_EMBEDDINGS_PREFIX}SearchPoolingType";
  public const float IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD_DEFAULT = 0.05f;
  public const float IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO_DEFAULT = 0.85f;

  public float ImageTextEmbeddingsMinThreshold => GetFloatSetting(IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD, IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD_DEFAULT);
  /// <summary>
  /// Values outside 0 to 1 delete the key, so the getter then returns the 0.05 default.
  /// </summary>
  public void SetImageTextEmbeddingsMinThreshold(float value) {
    if (value < 0f || value > 1f) {
      _settingsProvider.DeleteValue(IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD);
      return;
    }
    // Invariant culture keeps the decimal point as "." on every system locale, matching the
    // invariant parse in GetFloatSetting.
    _settingsProvider.SetValue(IMAGE_TEXT_EMBEDDINGS_MIN_THRESHOLD, value.ToString(CultureInfo.InvariantCulture));
  }

  public float ImageTextEmbeddingsDynamicThresholdRatio => GetFloatSetting(IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO, IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO_DEFAULT);
  /// <summary>
  /// Same 0 to 1 rule as the minimum threshold; out-of-range input deletes the key and reads fall
  /// back to 0.85.
  /// </summary>
  public void SetImageTextEmbeddingsDynamicThresholdRatio(float value) {
    if (value < 0f || value > 1f) {
      _settingsProvider.DeleteValue(IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO);
      return;
    }
    _settingsProvider.SetValue(IMAGE_TEXT_EMBEDDINGS_DYNAMIC_THRESHOLD_RATIO, value.ToString(CultureInfo.InvariantCulture));
  }

  /// <summary>
  /// Persisted as the enum's underlying int and cast back on read.
  /// </summary>
  public PoolingType SearchPoolingType => (PoolingType)_settingsProvider.GetValue<int>(SEARCH_POOLING_TYPE);
  public void SetSearchPoolingType(PoolingType value) => _settingsProvider.SetValue(SEARCH_POOLING_TYPE, (int)value);

  /// <summary>
  /// Shared by setters that store a value only when the predicate rejects it as invalid; otherwise
  /// the key is deleted.
  /// </summary>
  private void SetValueOrDeleteIf<T>(string key, T value, Func<T, bool> shouldDelete) {
    if (shouldDelete(value))
      _settingsProvider.DeleteValue(key);
    else
      _settingsProvider.SetValue(key, value);
  }
  private void SetValueAllowEmpty(string key, string? value) => _settingsProvider.SetValue(key, value ?? string.Empty);
  /// <summary>
  /// Reads floats stored as invariant text and keeps them within 0 to 1.
  /// </summary>
  private float GetFloatSetting(string key, float defaultValue) {
    string? value = _settingsProvider.GetValue<string>(key);
    // A missing or blank value returns the default without touching the store.
    if (string.IsNullOrWhiteSpace(value))
      return defaultValue;
    // Text that does not parse, or a value outside 0 to 1 such as "1.5", is deleted so later reads
    // take the blank-value branch.
    if (!float.TryParse(value, CultureInfo.InvariantCulture, out float parsed) || parsed < 0f || parsed > 1f) {
      _settingsProvider.DeleteValue(key);
      return defaultValue;
    }
    return parsed;
  }
}
