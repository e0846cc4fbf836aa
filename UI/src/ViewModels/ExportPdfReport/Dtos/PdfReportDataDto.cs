/*
 * Carries the data for one PDF report as an immutable record that derives from AdditionalDataDto
 * and is serialized with System.Text.Json. Each positional parameter is matched by a hand-written
 * property of the same name, so the record generates no property of its own for it. The parameter
 * only seeds the init value, and the JsonPropertyName attribute fixes the camelCase key written to
 * JSON. Any nullable value may be passed as null when that metadata is unknown.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using UI.ViewModels.WebApp.Dtos;

namespace UI.ViewModels.ExportPdfReport.Dtos;

/// <summary>
/// Report data that should be sent to the web app.
/// </summary>
/// <param name="Images">The list of All the images to be included in the report.</param>
/// <param name="CreationDate">The creation date of the report.</param>
public record PdfReportDataDto(
    List<string> Images,
    DateTime CreationDate,
    double? Duration,
    string? Format,
    string? Codec,
    string? Resolution,
    string? Fps,
    int? FrameCount,
    string? CameraModel,
    string? FirmwareVersion,
    string? FirmwareRevision,
    string? SensorFps,
    string? LensModel,
    string? Timecode,
    string? AudioChannels,
    string? Iso,
    string? WhiteBalance,
    string? Tint,
    bool IsRaw,
    string? Scene,
    string? Take,
    string? CameraSerialNumber,
    string? LensSerialNumber,
    string? ShutterSpeed,
    string? ShutterAngle
) : AdditionalDataDto
{
    [JsonPropertyName("images")]
    public List<string> Images { get; init; } = Images;

    /// <summary>
    /// Kept as a DateTime, so its JSON form follows the serializer's date format rather than a
    /// string built here.
    /// </summary>
    [JsonPropertyName("creationDate")]
    public DateTime CreationDate { get; init; } = CreationDate;

    /// <summary>
    /// Duration and FrameCount are the only numeric metadata values; the other capture details,
    /// even Fps, SensorFps and Iso, are passed as preformatted strings.
    /// </summary>
    [JsonPropertyName("duration")]
    public double? Duration { get; init; } = Duration;

    [JsonPropertyName("format")]
    public string? Format { get; init; } = Format;

    [JsonPropertyName("codec")]
    public string? Codec { get; init; } = Codec;

    [JsonPropertyName("resolution")]
    public string? Resolution { get; init; } = Resolution;

    [JsonPropertyName("fps")]
    public string? Fps { get; init; } = Fps;

    [JsonPropertyName("frameCount")]
    public int? FrameCount { get; init; } = FrameCount;

    [JsonPropertyName("cameraModel")]
    public string? CameraModel { get; init; } = CameraModel;

    [JsonPropertyName("firmwareVersion")]
    public string? FirmwareVersion { get; init; } = FirmwareVersion;

    [JsonPropertyName("firmwareRevision")]
    public string? FirmwareRevision { get; init; } = FirmwareRevision;

    [JsonPropertyName("sensorFps")]
    public string? SensorFps { get; init; } = SensorFps;

    [JsonPropertyName("lensModel")]
    public string? LensModel { get; init; } = LensModel;

    [JsonPropertyName("timecode")]
    public string? Timecode { get; init; } = Timecode;

    [JsonPropertyName("audioChannels")]
    public string? AudioChannels { get; init; } = AudioChannels;

    [JsonPropertyName("iso")]
    public string? Iso { get; init; } = Iso;

    [JsonPropertyName("whiteBalance")]
    public string? WhiteBalance { get; init; } = WhiteBalance;

    [JsonPropertyName("tint")]
    public string? Tint { get; init; } = Tint;

    /// <summary>
    /// IsRaw is not nullable, so it has no unknown state and defaults to false when not set.
    /// </summary>
    [JsonPropertyName("isRaw")]
    public bool IsRaw { get; init; } = IsRaw;

    [JsonPropertyName("scene")]
    public string? Scene { get; init; } = Scene;

    [JsonPropertyName("take")]
    public string? Take { get; init; } = Take;

    [JsonPropertyName("cameraSerialNumber")]
    public string? CameraSerialNumber { get; init; } = CameraSerialNumber;

    [JsonPropertyName("lensSerialNumber")]
    public string? LensSerialNumber { get; init; } = LensSerialNumber;

    [JsonPropertyName("shutterSpeed")]
    public string? ShutterSpeed { get; init; } = ShutterSpeed;

    /// <summary>
    /// ShutterAngle sits beside ShutterSpeed as a separate plain string; neither is derived from
    /// the other here.
    /// </summary>
    [JsonPropertyName("shutterAngle")]
    public string? ShutterAngle { get; init; } = ShutterAngle;
}
