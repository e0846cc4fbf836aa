/*
 * Flattens a HermesClipMetadata object into a list of name, description and string value records.
 * Values that are null or empty are skipped. The method reads the clip format, several properties
 * of the first video track, the number of audio tracks, and a fixed set of keys from the
 * additional metadata dictionary. The local functions share the result list and the dictionary
 * captured from the enclosing method, and they append entries in the order they are called.
 */
using Domain.Models;
using Domain.Types;
using FenleNex.Win.SharedDependencies.HermesController.Metadata;

namespace BusinessLogic.Extensions;

public static class HermesClipMetadataExtensions
{
    public static IReadOnlyCollection<MetadataFieldValueModel> ToMetadataFieldValues(this HermesClipMetadata hermesClipMetadata)
    {
        List<MetadataFieldValueModel> metadataFieldValues = [];

        AddFieldValue(HermesMetadataConstants.Format, hermesClipMetadata.Format);

        // The list pattern matches only when VideoTracks is non-null and holds at least one
        // element. Only the first track is read, so a null or empty array adds none of the seven
        // fields below, and any later tracks are ignored.
        if (hermesClipMetadata.VideoTracks is
            [
                VideoTrack videoTrack,
                ..
            ]) {
            // Each null-conditional access yields null when the intermediate object is missing,
            // and AddFieldValue then drops the field instead of throwing.
            AddFieldValue(HermesMetadataConstants.Duration, videoTrack.Duration?.Seconds);
            AddFieldValue(HermesMetadataConstants.Codec, videoTrack.Codec);
            AddFieldValue(HermesMetadataConstants.IsRaw, videoTrack.IsRAW);
            AddFieldValue(HermesMetadataConstants.HorizontalResolution, videoTrack.DisplaySize?.Width);
            AddFieldValue(HermesMetadataConstants.VerticalResolution, videoTrack.DisplaySize?.Height);
            AddFieldValue(HermesMetadataConstants.AspectRatio, videoTrack.Sar?.Value);
            AddFieldValue(HermesMetadataConstants.FPS, videoTrack.FrameRate?.FramePerSecond);
        }

        // A non-null but empty array still adds a count of "0", because zero formats to a
        // non-empty string. A null array adds nothing.
        if (hermesClipMetadata.AudioTracks is { } audioTracks) {
            AddFieldValue(HermesMetadataConstants.AudioStreamCount, audioTracks.Length);
        }

        var additionalMetadata = hermesClipMetadata.AdditionalMetadata;

        // AddFromAdditionalMetadata reads additionalMetadata without its own null check, so it
        // must only be called inside this guard.
        if (additionalMetadata is not null) {
            AddFromAdditionalMetadata(HermesMetadataConstants.Model);
            AddFromAdditionalMetadata(HermesMetadataConstants.CameraSerialNumber);
            AddFromAdditionalMetadata(HermesMetadataConstants.FirmwareVersion);
            AddFromAdditionalMetadata(HermesMetadataConstants.FirmwareRevision);
            AddFromAdditionalMetadata(HermesMetadataConstants.LensModel);
            AddFromAdditionalMetadata(HermesMetadataConstants.LensSerialNumber);
            AddFromAdditionalMetadata(HermesMetadataConstants.Timecode);
            AddFromAdditionalMetadata(HermesMetadataConstants.SensorFPS);
            AddFromAdditionalMetadata(HermesMetadataConstants.ShutterFractions);
            AddFromAdditionalMetadata(HermesMetadataConstants.ShutterAngle);
            AddFromAdditionalMetadata(HermesMetadataConstants.ISO);
            AddFromAdditionalMetadata(HermesMetadataConstants.WhiteBalance);
            AddFromAdditionalMetadata(HermesMetadataConstants.Tint);
            AddFromAdditionalMetadata(HermesMetadataConstants.Scene);
            AddFromAdditionalMetadata(HermesMetadataConstants.Take);
        }

        return metadataFieldValues;

        void AddFieldValue(HermesMetadataField field, object? value)
        {
            // Values are formatted with ToString, so a bool IsRAW of true is stored as "True". A
            // null value or a value that formats to an empty string adds no entry.
            var stringValue = value?.ToString();

            if (string.IsNullOrEmpty(stringValue)) {
                return;
            }

            metadataFieldValues.Add(MetadataFieldValueModel.New(field.Name, field.Description, stringValue));
        }

        void AddFromAdditionalMetadata(HermesMetadataField field)
        {
            // A field with no NormalizedKey is skipped silently, because there is no key to look
            // up.
            if (field is not { NormalizedKey: not null }) {
                return;
            }

            // A key missing from the dictionary adds nothing. A key whose value is present goes
            // through the same empty-value filter as the other fields.
            if (additionalMetadata.TryGetValue(field.NormalizedKey, out var value)) {
                AddFieldValue(field, value);
            }
        }
    }
}
