/*
 * Reads a file-system timestamp through a caller-supplied delegate and returns a DateTime of UTC
 * kind. When the read throws ArgumentOutOfRangeException, the exception's ActualValue is tried as
 * Unix milliseconds. If that also fails, the given fallback is used.
 */
namespace BusinessLogic.Services;

internal static class FileSystemTimestamp
{
    public static DateTime ReadUtc(Func<DateTime> readTimestampUtc, DateTime fallbackUtc)
    {
        try
        {
            // LastWriteTimeUtc is documented as returning DateTime.FromFileTimeUtc(0)
            // when the attribute is unset. Keep that value, but normalize its kind.
            return DateTime.SpecifyKind(readTimestampUtc(), DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException exception) when (
            TryReadActualValueAsUnixMilliseconds(exception, out DateTime timestampUtc))
        {
            // When conversion fails, the filter returns false, so the next clause catches the
            // exception and returns the fallback.
            return timestampUtc;
        }
        catch (ArgumentOutOfRangeException)
        {
            return DateTime.SpecifyKind(fallbackUtc, DateTimeKind.Utc);
        }
    }

    private static bool TryReadActualValueAsUnixMilliseconds(
        ArgumentOutOfRangeException exception,
        out DateTime timestampUtc)
    {
        timestampUtc = default;
        if (exception.ActualValue is null)
        {
            return false;
        }

        try
        {
            long unixMilliseconds = Convert.ToInt64(exception.ActualValue);
            // An ActualValue of 1000 becomes one second after the Unix epoch. Values outside the
            // range this method accepts throw and end up returning false.
            DateTimeOffset timestamp = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
            timestampUtc = timestamp.UtcDateTime;
            return true;
        }
        catch (Exception conversionException) when (conversionException is FormatException or InvalidCastException or OverflowException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
