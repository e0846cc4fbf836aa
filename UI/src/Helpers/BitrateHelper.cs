/*
 * Formats a bits-per-second count as a rate string. One method steps in units of 1000 (Kbps, Mbps,
 * Gbps) and the other in units of 1024, rounding the scaled value to two decimal places.
 */
namespace UI.Helpers;

public static class BitrateHelper
{
    public static string HumanizeBitrate(this long bitsPerSecond)
    {
        return bitsPerSecond switch
        {
            < 1000 => $"{bitsPerSecond} bps",
            < 1000000 => $"{Math.Round(bitsPerSecond / 1000.0, 2)} Kbps",
            < 1000000000 => $"{Math.Round(bitsPerSecond / 1000000.0, 2)} Mbps",
            _ => $"{Math.Round(bitsPerSecond / 1000000000.0, 2)} Gbps",
        };
    }

    public static string HumanizeBitrateBinary(this long bitsPerSecond)
    {
        return bitsPerSecond switch
        {
            < 1024 => $"{bitsPerSecond} bps",
            < 1048576 => $"{Math.Round(bitsPerSecond / 1024.0, 2)} Kibps",
            < 1073741824 => $"{Math.Round(bitsPerSecond / 1048576.0, 2)} Mibps",
            _ => $"{Math.Round(bitsPerSecond / 1073741824.0, 2)} Gibps",
        };
    }
}
