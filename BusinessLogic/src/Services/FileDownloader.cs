/*
 * Downloads a URL to a target path through a sibling file with a .partial suffix, resuming from
 * whatever that file already holds by sending an open-ended Range request. DownloadAsync repeats
 * the whole cycle up to MaxAttempts times and waits between attempts as BackoffSchedule sets. Each
 * attempt streams the body into the partial file and reports cumulative bytes through the
 * callback, then checks the SHA-256. Only after that check passes is the target replaced. The
 * final attempt's exception reaches the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Domain.Models;
using BusinessLogic.Interfaces;

namespace BusinessLogic.Services;

public sealed class FileDownloader : IFileDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _timeProvider;

    public FileDownloader(IHttpClientFactory httpClientFactory, TimeProvider timeProvider)
    {
        _httpClientFactory = httpClientFactory;
        _timeProvider = timeProvider;
    }

    public async Task DownloadAsync(
        Uri url,
        string expectedSha256,
        string targetPath,
        Func<long, CancellationToken, Task> reportBytesDownloaded,
        FileDownloadSettings settings,
        CancellationToken cancellationToken = default)
    {
        EnsureTargetDirectoryExists(targetPath);

        string partialPath = $"{targetPath}.partial";
        // With MaxAttempts of zero or less the loop never runs, and the method returns without
        // downloading anything.
        for (int attempt = 0; attempt < settings.MaxAttempts; attempt++)
        {
            // Measured afresh on each attempt, so bytes a failed attempt appended are resumed
            // from. A partial file deleted after a checksum mismatch restarts at zero.
            long resumeFromBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            try
            {
                await DownloadPartialAsync(
                    _httpClientFactory,
                    _timeProvider,
                    settings,
                    url,
                    partialPath,
                    resumeFromBytes,
                    reportBytesDownloaded,
                    cancellationToken).ConfigureAwait(false);

                await VerifySha256Async(partialPath, expectedSha256, url, settings, cancellationToken).ConfigureAwait(false);
                ReplaceTargetWithPartial(targetPath, partialPath);
                return;
            }
            catch when (attempt < settings.MaxAttempts - 1)
            {
                await Task.Delay(GetRetryDelay(settings, attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Attempt n waits BackoffSchedule[n], and later attempts reuse the last entry. With a schedule
    /// of 1 s and 5 s, attempts 0, 1 and 3 wait 1 s, 5 s and 5 s. An empty schedule retries at
    /// once.
    /// </summary>
    private static TimeSpan GetRetryDelay(FileDownloadSettings settings, int attempt) =>
        settings.BackoffSchedule.Count == 0
            ? TimeSpan.Zero
            : settings.BackoffSchedule[Math.Clamp(attempt, 0, settings.BackoffSchedule.Count - 1)];

    private static void EnsureTargetDirectoryExists(string targetPath)
    {
        string? directoryPath = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
    }

    private static async Task DownloadPartialAsync(
        IHttpClientFactory httpClientFactory,
        TimeProvider timeProvider,
        FileDownloadSettings settings,
        Uri url,
        string partialPath,
        long resumeFromBytes,
        Func<long, CancellationToken, Task> reportBytesDownloaded,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = CreateRequest(url, resumeFromBytes);
        using HttpResponseMessage response = await httpClientFactory
            .CreateClient()
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // A server that ignores Range and answers 200 with the whole file would have that file
        // appended after the resumed bytes. The checksum check then fails and the partial file is
        // deleted, so the next attempt starts from zero.
        // A range past the end means the partial file is already complete; the checksum check
        // decides whether it is kept or deleted.
        if (resumeFromBytes > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            return;
        }

        // Any other non-success status throws here, and the retry loop treats it like any other
        // failure.
        response.EnsureSuccessStatusCode();

        await using Stream httpStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await CopyToPartialFileAsync(httpStream, partialPath, resumeFromBytes, reportBytesDownloaded, timeProvider, settings, cancellationToken).ConfigureAwait(false);
    }

    private static HttpRequestMessage CreateRequest(Uri url, long resumeFromBytes)
    {
        HttpRequestMessage request = new(HttpMethod.Get, url);
        if (resumeFromBytes > 0)
        {
            // An open-ended range asks for everything from the offset onward; a resume from 1000
            // bytes sends bytes=1000-.
            request.Headers.Range = new RangeHeaderValue(resumeFromBytes, null);
        }

        return request;
    }

    private static async Task CopyToPartialFileAsync(
        Stream httpStream,
        string partialPath,
        long resumeFromBytes,
        Func<long, CancellationToken, Task> reportBytesDownloaded,
        TimeProvider timeProvider,
        FileDownloadSettings settings,
        CancellationToken cancellationToken)
    {
        long lastReportedBytes = 0;
        long lastReportedTimestamp = 0;
        // Append keeps the resumed bytes, while Create truncates stale content when starting from
        // zero. FileShare.None keeps other handles off the file during the write.
        FileStream fileStream = new(partialPath, resumeFromBytes > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, settings.CopyBufferSize, useAsync: true);
        try
        {
            byte[] buffer = new byte[settings.CopyBufferSize];
            long totalBytes = resumeFromBytes;
            while (await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false) is > 0 and { } read)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                totalBytes += read;

                bool reachedByteThreshold = totalBytes - lastReportedBytes >= settings.ProgressByteThreshold;
                bool reachedTimeThreshold = timeProvider.GetElapsedTime(lastReportedTimestamp) >= settings.ProgressTimeThreshold;
                // A lastReportedBytes of zero forces a report after the first chunk; after that,
                // crossing either threshold triggers one. With a byte threshold of 1,048,576 and
                // 81,920-byte chunks, the 13th chunk after a report is the first to reach it.
                if (lastReportedBytes == 0 || reachedByteThreshold || reachedTimeThreshold)
                {
                    await reportBytesDownloaded(totalBytes, cancellationToken).ConfigureAwait(false);
                    lastReportedBytes = totalBytes;
                    lastReportedTimestamp = timeProvider.GetTimestamp();
                }
            }

            // Sends the final total when the last chunks fell below both thresholds. An empty body
            // on a resume still reports the resumed length once.
            if (totalBytes != lastReportedBytes)
            {
                await reportBytesDownloaded(totalBytes, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposed in finally so the partial file is flushed and closed before
            // VerifySha256Async reopens it.
            await fileStream.DisposeAsync();
        }
    }

    private static async Task VerifySha256Async(string partialPath, string expectedSha256, Uri url, FileDownloadSettings settings, CancellationToken cancellationToken)
    {
        string actual = await ComputeSha256HexAsync(partialPath, settings, cancellationToken).ConfigureAwait(false);
        // Case is ignored because the computed hex is lowercase, while the expected value may be
        // in either case.
        if (string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Deleting before throwing makes the next attempt download from byte zero instead of
        // resuming bad content.
        File.Delete(partialPath);
        throw new InvalidDataException($"SHA256 mismatch for {url}: expected {expectedSha256}, got {actual}.");
    }

    private static void ReplaceTargetWithPartial(string targetPath, string partialPath)
    {
        // File.Move without an overwrite flag throws if the destination exists, so any old target
        // is removed first.
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        File.Move(partialPath, targetPath);
    }

    private static async Task<string> ComputeSha256HexAsync(string path, FileDownloadSettings settings, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, settings.CopyBufferSize, useAsync: true);
        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // Yields 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
