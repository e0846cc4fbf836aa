/*
 * Holds fixed metadata field descriptors as static read-only fields, so each is built once when
 * its class is first initialized and then shared by every caller. HermesMetadataField takes a
 * field name, a display name, a third name and a short element name. ProductionMetadataField takes
 * a field name, a display name and a short element name. Some fields pass null where others give a
 * short element name.
 */
using Domain.Models;

namespace Domain.Types;

/// <summary>
/// Maps Hermes JSON metadata field names to their friendly display names
/// and short NLE element names for SFCP format.
/// </summary>
public static class HermesMetadataConstants
{
   // Technical metadata fields
   public static readonly HermesMetadataField Format = new("Format", "Format", null, "format");
   /// <summary>
   /// Every technical field from Format through AudioStreamCount passes null as the third name,
   /// unlike each production field below.
   /// </summary>
   public static readonly HermesMetadataField Codec = new("Codec", "Codec", null, "codec");
   /// <summary>
   /// Only the horizontal resolution carries the short name res; VerticalResolution passes null
   /// there.
   /// </summary>
   public static readonly HermesMetadataField HorizontalResolution = new("HorizontalResolution", "Horizontal resolution", null, "res");
   public static readonly HermesMetadataField VerticalResolution = new("VerticalResolution", "Vertical resolution", null, null);
   public static readonly HermesMetadataField AspectRatio = new("AspectRatio", "Aspect ratio", null, "aspect");
   public static readonly HermesMetadataField FPS = new("FPS", "Frames per second", null, "fps");
   /// <summary>
   /// IsRaw and AudioStreamCount, like VerticalResolution, pass null for both the third name and
   /// the short element name.
   /// </summary>
   public static readonly HermesMetadataField IsRaw = new("IsRaw", "Raw format", null, null);
   public static readonly HermesMetadataField Duration = new("Duration", "Duration", null, "dur");
   public static readonly HermesMetadataField AudioStreamCount = new("AudioStreamCount", "Number of audio streams", null, null);
   
   // Production metadata fields (synced from Hermes)
   public static readonly HermesMetadataField Model = new("Model", "Model", "Model", "cam");
   /// <summary>
   /// Production fields give a title-cased third name, unlike the sentence-cased display name, e.g.
   /// Camera Serial Number versus Camera serial number.
   /// </summary>
   public static readonly HermesMetadataField CameraSerialNumber = new("CameraSerialNumber", "Camera serial number", "Camera Serial Number", null);
   public static readonly HermesMetadataField FirmwareVersion = new("FirmwareVersion", "Firmware version", "Firmware Version", null);
   public static readonly HermesMetadataField FirmwareRevision = new("FirmwareRevision", "Firmware revision", "Firmware Revision", null);
   public static readonly HermesMetadataField LensModel = new("LensModel", "Lens model", "Lens Model", "lens");
   public static readonly HermesMetadataField LensSerialNumber = new("LensSerialNumber", "Lens serial number", "Lens Serial Number", null);
   /// <summary>
   /// Timecode's third name is the lowercase timecode, not the title-cased form the other
   /// production fields use.
   /// </summary>
   public static readonly HermesMetadataField Timecode = new("Timecode", "Timecode", "timecode", "tc");
   public static readonly HermesMetadataField SensorFPS = new("SensorFPS", "Sensor frames per second", "Sensor FPS", null);
   public static readonly HermesMetadataField ShutterFractions = new("ShutterFractions", "Shutter fractions", "Shutter Fractions", null);
   public static readonly HermesMetadataField ShutterAngle = new("ShutterAngle", "Shutter angle", "Shutter Angle", null);
   public static readonly HermesMetadataField ISO = new("ISO", "ISO", "ISO", "iso");
   public static readonly HermesMetadataField WhiteBalance = new("WhiteBalance", "White balance", "White Balance", "wb");
   public static readonly HermesMetadataField Tint = new("Tint", "Tint", "Tint", "tint");
   public static readonly HermesMetadataField Scene = new("Scene", "Scene", "Scene", "scen");
   public static readonly HermesMetadataField Take = new("Take", "Take", "Take", "take");
}

/// <summary>
/// Maps production metadata field names to their display names
/// and short NLE element names for SFCP format.
/// </summary>
public static class ProductionMetadataConstants
{
   /// <summary>
   /// Takes three names in order: field, display and short element, e.g. ShootDay displays as Shoot
   /// day with short name shd.
   /// </summary>
   public static readonly ProductionMetadataField Production = new("Production", "Production", "prod");
   public static readonly ProductionMetadataField Episode = new("Episode", "Episode", "ep");
   public static readonly ProductionMetadataField Director = new("Director", "Director", "dir");
   public static readonly ProductionMetadataField ShootDay = new("ShootDay", "Shoot day", "shd");
}
