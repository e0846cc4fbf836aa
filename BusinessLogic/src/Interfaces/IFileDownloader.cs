/*
 * Downloads a URL to a target path, taking an optional SHA-256 to check, a byte-progress callback
 * and download settings.
 */
using Domain.Models;

namespace BusinessLogic.Interfaces;

public interface IFileDownloader
{
    Task DownloadAsync(
        Uri url,
        string? expectedSha256,
        string targetPath,
        Func<long, CancellationToken, Task> reportBytesDownloaded,
        FileDownloadSettings settings,
        CancellationToken cancellationToken = default
    );
}
