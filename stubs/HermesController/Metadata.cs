// Stand-in for the maker's Hermes media engine, which cannot be had: only the members the project calls.
namespace FenleNex.Win.SharedDependencies.HermesController.Metadata;

/// <summary>Technical metadata of one clip, as read by ffprobe.</summary>
public class HermesClipMetadata
{
    /// <summary>Container format name.</summary>
    public string? Format { get; set; }
    public VideoTrack[]? VideoTracks { get; set; }
    public AudioTrack[]? AudioTracks { get; set; }
    /// <summary>Camera and production values by their Hermes key ("Model", "Lens Model", "timecode", …).</summary>
    public Dictionary<string, string>? AdditionalMetadata { get; set; }
}

public class VideoTrack
{
    public MediaTime? Duration { get; set; }
    public string? Codec { get; set; }
    public bool IsRAW { get; set; }
    public FrameSize? DisplaySize { get; set; }
    /// <summary>Storage aspect ratio: width to height of the stored frame.</summary>
    public Rational? Sar { get; set; }
    public FrameRate? FrameRate { get; set; }
}

public class AudioTrack
{
    public string? Codec { get; set; }
    public int Channels { get; set; }
}

/// <summary>A length of time in seconds (fractional).</summary>
public record MediaTime(double Seconds);

public record FrameSize(int Width, int Height);

public record Rational(int Numerator, int Denominator)
{
    public double Value => (double)Numerator / Denominator;
}

public record FrameRate(double FramePerSecond);
