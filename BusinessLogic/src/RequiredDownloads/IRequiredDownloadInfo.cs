using Domain.Models;

namespace BusinessLogic.RequiredDownloads;

/// <summary>
/// Provides description of a download that is required to enable the core functionality in Aviary.
/// </summary>
public interface IRequiredDownloadInfo
{
    /// <summary>
    /// Gets the files that must be downloaded for the operation to be considered available.
    /// </summary>
    IReadOnlyList<RequiredDownloadFile> Files { get; }

    /// <summary>
    /// Gets a value indicating whether all required download files already exist locally.
    /// </summary>
    bool IsAllFilesAvailable => Files.All(file => File.Exists(file.TargetPath));

    /// <summary>
    /// Gets the human-readable operation name used in user-facing messages.
    /// </summary>
    string DownloadName { get; }

    /// <summary>
    /// Gets the local directory path where the operation downloads assets to.
    /// </summary>
    string DownloadDirectoryPath { get; }

    /// <summary>
    /// Throws IOException when the free space on the download directory's drive is below the
    /// required size with its margin; returns without doing anything otherwise.
    /// </summary>
    public void EnsureEnoughSpaceToDownload()
    {
        if (AvailableStorageBytes >= RequiredDownloadBytes) return;

        // Decimal gigabytes for the message; for example 1,650,000,000 bytes is shown as ~1.65 GB.
        double requiredDownloadSpace = RequiredDownloadBytes / 1_000_000_000.0;
        double availableDownloadSpace = AvailableStorageBytes / 1_000_000_000.0;

        throw new IOException(
            $"Insufficient disk space to download {DownloadName}: need ~{requiredDownloadSpace:F2} GB free, " +
            $"have ~{availableDownloadSpace:F2} GB.");
    }

    // Account 10% more, since files can shift slightly in size
    private long RequiredDownloadBytes => (long)Math.Ceiling(Files.Sum(file => file.ExpectedSizeBytes) * 1.1);

    /// <summary>
    /// Reads free space from the drive that holds the full download path, so a relative directory
    /// resolves against the current working directory.
    /// </summary>
    private long AvailableStorageBytes
    {
        get
        {
            DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(DownloadDirectoryPath))!);
            return drive.AvailableFreeSpace;
        }
    }
}
