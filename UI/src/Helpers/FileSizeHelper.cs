using Humanizer;

namespace UI.Helpers;

public static class FileSizeHelper
{
    /// <summary>
    /// Formats a byte count in base-1024 units, labelled B / KB / MB / GB / TB.
    /// </summary>
    public static string HumanizeFileSize(this long bytes)
    {
        // Zero returns before any formatting. Negative counts fall into the first arm and print as
        // raw bytes.
        if (bytes == 0) return "0 B";

        ByteSize size = ByteSize.FromBytes(bytes);
        // Example: 1572864 bytes gives "1.5 MB". Thresholds are powers of 1024, so the labels are
        // binary sizes.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1048576 => $"{size.Kilobytes:F1} KB",
            < 1073741824 => $"{size.Megabytes:F1} MB",
            < 1099511627776 => $"{size.Gigabytes:F1} GB",
            _ => $"{size.Terabytes:F1} TB",
        };
    }

    /// <summary>
    /// Formats a byte count using decimal units (KB / MB / GB / TB, base-1000).
    /// </summary>
    public static string HumanizeFileSizeDecimal(this long bytes)
    {
        if (bytes == 0) return "0 B";

        // Example: 1500000 bytes gives "1.5 MB" here, but "1.4 MB" from the binary version.
        return bytes switch
        {
            < 1000 => $"{bytes} B",
            < 1000000 => $"{bytes / 1000.0:F1} KB",
            < 1000000000 => $"{bytes / 1000000.0:F1} MB",
            < 1000000000000 => $"{bytes / 1000000000.0:F1} GB",
            _ => $"{bytes / 1000000000000.0:F1} TB",
        };
    }
}
