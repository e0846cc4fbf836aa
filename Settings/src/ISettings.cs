/*
 * Declares the application preferences that other code reads and changes: launch and version
 * state, suppressed confirmation dialogs, thumbnail layout, PDF export options, Hermes job limits
 * and image-text search tuning. Most values pair a getter with a Set method. The Hermes values
 * from HermesDebugLoggingEnabled through HermesMaxConcurrentSdkInstances have getters only.
 */
using Domain.Models;
using Domain.Types;

namespace Settings;

public interface ISettings {
  bool HasEverLaunched { get; }
  void SetHasEverLaunched(bool value);

  /// <summary>
  /// Null when no version has been stored or the stored text cannot be parsed.
  /// </summary>
  Version? BuildVersion { get; }
  void SetBuildVersion(Version value);

  bool HasAcceptedImageTextEmbeddingsModelDownload { get; }
  void SetHasAcceptedImageTextEmbeddingsModelDownload(bool value);


  bool SuppressRemoveStorageConfirmation { get; }
  void SetSuppressRemoveStorageConfirmation(bool value);

  bool SuppressRemoveCollectionConfirmation { get; }
  void SetSuppressRemoveCollectionConfirmation(bool value);

  bool SuppressHideClipConfirmation { get; }
  void SetSuppressHideClipConfirmation(bool value);

  bool SuppressOfflineDragAlert { get; }
  void SetSuppressOfflineDragAlert(bool value);


  int GeneralSettingsThumbnailOffset { get; }
  void SetGeneralSettingsThumbnailOffset(int value);

  int GeneralSettingsThumbnailSize { get; }
  void SetGeneralSettingsThumbnailSize(int value);

  IReadOnlyList<ThumbnailCountMapping> GeneralSettingsThumbnailCountTable { get; }
  /// <summary>
  /// Null or an empty list clears the stored table, so the getter falls back to its built-in table.
  /// </summary>
  void SetGeneralSettingsThumbnailCountTable(IReadOnlyList<ThumbnailCountMapping>? value);


  string? ExportPdfReportImagePath { get; }
  void SetExportPdfReportImagePath(string? value);

  bool ExportPdfReportIsLightMode { get; }
  void SetExportPdfReportIsLightMode(bool value);


  bool HermesSDKEnabled { get; }
  void SetHermesSDKEnabled(bool value);

  /// <summary>
  /// Read-only on this interface; no setter is declared for this or the Hermes timeouts and
  /// concurrency values below.
  /// </summary>
  bool HermesDebugLoggingEnabled { get; }

  TimeSpan HermesCLIParsingTimeout { get; }
  TimeSpan HermesCLIProcessingTimeout { get; }

  int HermesMetadataJobConcurrency { get; }
  int HermesGenerateThumbnailsJobConcurrency { get; }
  int HermesGeneratePosterThumbnailJobConcurrency { get; }
  int HermesMaxConcurrentSdkInstances { get; }

  bool IsEditReadyIntegrationEnabled { get; }
  void SetEditReadyIntegrationEnabled(bool value);

  float ImageTextEmbeddingsMinThreshold { get; }
  void SetImageTextEmbeddingsMinThreshold(float value);

  float ImageTextEmbeddingsDynamicThresholdRatio { get; }
  void SetImageTextEmbeddingsDynamicThresholdRatio(float value);

  PoolingType SearchPoolingType { get; }
  void SetSearchPoolingType(PoolingType value);
}
