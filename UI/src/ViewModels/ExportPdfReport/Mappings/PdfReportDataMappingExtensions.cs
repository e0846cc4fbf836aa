/*
 * Turns an item view model into PDF report data: thumbnail URIs are cut down to at most three, and
 * creation date, duration, resolution and frame count are read directly. Camera, lens, codec and
 * shot details are looked up by metadata field name. Each lookup goes through GetMetadataValue and
 * SanitizeMetadataValue, so a missing or blank field becomes null. HasRequiredPdfReportData lets
 * callers check that the metadata and thumbnail jobs have run before mapping.
 */
using UI.ViewModels.ExportPdfReport.Dtos;
using Domain.Models;
using UI.ViewModels;
using Domain.Types;

namespace UI.ViewModels.ExportPdfReport.Mappings;

public static class PdfReportDataMappingExtensions
{
    /// <summary>
    /// With more than three images, keeps the first, the middle one (index Count / 2) and the last;
    /// for example, seven images give indices 0, 3 and 6, and four give 0, 2 and 3. Three or fewer
    /// come back as a new list in their original order, which may be empty.
    /// </summary>
    public static List<string> SelectReportImages(this IReadOnlyList<string> images)
    {
        if (images.Count > 3)
        {
            return
            [
                images[0],
                images[images.Count / 2],
                images[images.Count - 1]
            ];
        }

        return images.ToList();
    }

    /// <summary>
    /// Removes every null character and trims surrounding whitespace, then maps a null, empty or
    /// whitespace-only result to null so the report never receives blank strings.
    /// </summary>
    public static string? SanitizeMetadataValue(this string? value)
    {
        var sanitizedValue = value?.Replace("\0", string.Empty).Trim();
        return string.IsNullOrEmpty(sanitizedValue) ? null : sanitizedValue;
    }

    extension(ItemViewModel itemViewModel)
    {
        // A report needs both metadata and thumbnails; either flag missing makes this false.
        public bool HasRequiredPdfReportData =>
            itemViewModel.ItemModel.ProcessedJobs.HasFlag(ProcessedItemJobs.MetadataJob) &&
            itemViewModel.ItemModel.ProcessedJobs.HasFlag(ProcessedItemJobs.GenerateThumbnailsJob);
    }

    public static PdfReportDataDto ToPdfReportDataDto(this ItemViewModel itemViewModel)
    {
        var creationDate = itemViewModel.CreationDate;
        var duration = itemViewModel.Duration;
        var container = itemViewModel.GetMetadataValue(HermesMetadataConstants.Format.Name);
        var codec = itemViewModel.GetMetadataValue(HermesMetadataConstants.Codec.Name);
        var resolution = itemViewModel.Resolution;
        var fps = itemViewModel.GetMetadataValue(HermesMetadataConstants.FPS.Name);
        var frameCount = itemViewModel.FrameCount;
        var cameraModel = itemViewModel.GetMetadataValue(HermesMetadataConstants.Model.Name);
        var firmwareVersion = itemViewModel.GetMetadataValue(HermesMetadataConstants.FirmwareVersion.Name);
        var firmwareRevision = itemViewModel.GetMetadataValue(HermesMetadataConstants.FirmwareRevision.Name);
        var sensorFps = itemViewModel.GetMetadataValue(HermesMetadataConstants.SensorFPS.Name);
        var lensModel = itemViewModel.GetMetadataValue(HermesMetadataConstants.LensModel.Name);
        var timecode = itemViewModel.GetMetadataValue(HermesMetadataConstants.Timecode.Name);
        var audioChannels = itemViewModel.GetMetadataValue(HermesMetadataConstants.AudioStreamCount.Name);
        var iso = itemViewModel.GetMetadataValue(HermesMetadataConstants.ISO.Name);
        var whiteBalance = itemViewModel.GetMetadataValue(HermesMetadataConstants.WhiteBalance.Name);
        var tint = itemViewModel.GetMetadataValue(HermesMetadataConstants.Tint.Name);
        // True only when the value parses as boolean true (case-insensitive); a missing or
        // unparsable value gives false.
        var isRaw = bool.TryParse(itemViewModel.GetMetadataValue(HermesMetadataConstants.IsRaw.Name), out var parsedIsRaw) && parsedIsRaw;
        var scene = itemViewModel.GetMetadataValue(HermesMetadataConstants.Scene.Name);
        var take = itemViewModel.GetMetadataValue(HermesMetadataConstants.Take.Name);
        var cameraSerialNumber = itemViewModel.GetMetadataValue(HermesMetadataConstants.CameraSerialNumber.Name);
        var lensSerialNumber = itemViewModel.GetMetadataValue(HermesMetadataConstants.LensSerialNumber.Name);
        var shutterFractions = itemViewModel.GetMetadataValue(HermesMetadataConstants.ShutterFractions.Name);
        var shutterAngle = itemViewModel.GetMetadataValue(HermesMetadataConstants.ShutterAngle.Name);

        // Arguments bind by position, so reordering these lines changes which report field
        // receives which value.
        return new PdfReportDataDto(
            itemViewModel.GetThumbnailUris().SelectReportImages(),
            creationDate,
            duration,
            container,
            codec,
            resolution,
            fps,
            frameCount,
            cameraModel,
            firmwareVersion,
            firmwareRevision,
            sensorFps,
            lensModel,
            timecode,
            audioChannels,
            iso,
            whiteBalance,
            tint,
            isRaw,
            scene,
            take,
            cameraSerialNumber,
            lensSerialNumber,
            shutterFractions,
            shutterAngle
        );
    }

    /// <summary>
    /// Compares field names with ordinal equality and skips values whose MetadataField is null; the
    /// first match in EffectiveMetadataFieldValues wins, and no match yields null.
    /// </summary>
    private static string? GetMetadataValue(this ItemViewModel itemViewModel, string metadataFieldName)
    {
        var metadataFieldValue = itemViewModel.EffectiveMetadataFieldValues
            .FirstOrDefault(metadataFieldValue => metadataFieldValue.MetadataField?.Name == metadataFieldName);

        return metadataFieldValue?.Value.SanitizeMetadataValue();
    }
}
