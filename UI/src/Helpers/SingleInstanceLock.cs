namespace UI.Helpers;

/// <summary>
/// Holds the single-instance lock for as long as the returned stream stays open; the OS releases it when
/// the process exits, so no explicit cleanup is needed.
/// </summary>
public static class SingleInstanceLock
{
    public static FileStream? TryAcquire(string directory)
    {
        // Creates the folder if it is missing, so the first launch can make the lock file.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "Canopy.lock");
        try
        {
            // FileShare.None is the lock itself: a second open of the same file fails while this
            // stream stays open.
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when
            ((OperatingSystem.IsWindows() && ex.HResult == unchecked((int)0x80070020)) || // Windows: sharing violation
             (OperatingSystem.IsMacOS() && ex.HResult == 35))                              // macOS: flock -> EWOULDBLOCK
        {
            // Only a sharing conflict means another instance holds the lock. Any other I/O error
            // still propagates.
            return null; // another process holds the lock
        }
    }
}
