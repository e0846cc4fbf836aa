/*
 * Downloads each file listed by the injected download info one after another, after first checking
 * that there is enough disk space. Progress is reported through the notification bus on every
 * progress callback from the downloader. Expected sizes are summed up front, so each notification
 * carries both per-file and cumulative byte counts. The cumulative figure is the expected sizes of
 * files already finished plus the bytes of the current file. The job has no dependencies, and its
 * success result carries NoJobPayload.
 */
using BusinessLogic.Interfaces;
using BusinessLogic.Notifications.Jobs;
using BusinessLogic.RequiredDownloads;
using Domain.Constants;
using Domain.Models;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Result;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessLogic.Jobs;

/// <summary>
/// Fetches the model files declared by an injected <see cref="IRequiredDownloadInfo"/> — one download per
/// declared file, sequentially. It publishes a <see cref="DownloadSigLip2ModelJobProgressNotification"/>
/// with a byte-weighted progress across all files.
/// </summary>
public class DownloadSigLip2ModelJob : JobDefinition<NoJobPayload, NoJobFailure>
{
    private readonly IFileDownloader _downloader;
    private readonly INotificationBus _notificationBus;
    private readonly IRequiredDownloadInfo _modelInfo;
    private readonly ILogger<DownloadSigLip2ModelJob> _logger;

    public DownloadSigLip2ModelJob(IFileDownloader downloader, INotificationBus notificationBus,
        IRequiredDownloadInfo modelInfo, ILogger<DownloadSigLip2ModelJob> logger) : base([])
    {
        _downloader = downloader;
        _notificationBus = notificationBus;
        _modelInfo = modelInfo;
        _logger = logger;
    }

    public override async Task<Result<NoJobPayload, NoJobFailure>> ExecuteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The space check runs before any file is fetched, so no partial download starts when it
        // does not pass.
        _modelInfo.EnsureEnoughSpaceToDownload();

        // The total comes from expected sizes rather than real ones. For example, files of 100 and
        // 300 bytes give a CumulativeTotalBytes of 400.
        long cumulativeTotalBytes = 0;
        foreach (RequiredDownloadFile file in _modelInfo.Files)
        {
            cumulativeTotalBytes += file.ExpectedSizeBytes;
        }

        // Holds the expected sizes of files already finished and grows after each DownloadAsync
        // completes. With files of 100 and 300 bytes, 50 bytes into the second file reports 150 of
        // 400.
        long completedPreviousFilesBytes = 0;
        for (int zeroBasedFileIndex = 0; zeroBasedFileIndex < _modelInfo.Files.Count; zeroBasedFileIndex++)
        {
            RequiredDownloadFile file = _modelInfo.Files[zeroBasedFileIndex];
            // One-based index for the notification, so the first of two files reports FileIndex 1
            // with FileCount 2.
            int fileIndex = zeroBasedFileIndex + 1;
            string fileName = System.IO.Path.GetFileName(file.TargetPath);
            // Reset to -1 for each file, so the first progress callback of every file is always
            // logged.
            int lastLoggedStep = -1;

            await _downloader.DownloadAsync(file.Url, file.ExpectedSha256, file.TargetPath, async (bytes, ct) =>
            {
                // Log only when the download advances to the next 5% step (not every in-stream flush) to keep
                // the log readable while still showing progress on large model files.
                int step = (int)(bytes * 20.0 / file.ExpectedSizeBytes);
                // For a 1,000-byte file, 120 bytes gives step 2 (120 * 20 / 1000 = 2.4,
                // truncated), and later callbacks below 150 bytes stay at step 2 and are not
                // logged.
                if (step > lastLoggedStep)
                {
                    _logger.LogInformation("Downloading {FileName}: {BytesDownloaded}/{TotalBytes} bytes",
                        fileName, bytes, file.ExpectedSizeBytes);
                    lastLoggedStep = step;
                }

                // A notification is published on every callback, whatever the log throttle
                // decided, using the token the downloader hands to the callback.
                await _notificationBus.PublishAsync(new DownloadSigLip2ModelJobProgressNotification(
                    FileName: fileName,
                    CurrentFileBytesDownloaded: bytes,
                    CurrentFileTotalBytes: file.ExpectedSizeBytes,
                    FileIndex: fileIndex,
                    FileCount: _modelInfo.Files.Count,
                    CumulativeBytesDownloaded: completedPreviousFilesBytes + bytes,
                    CumulativeTotalBytes: cumulativeTotalBytes), ct).ConfigureAwait(false);
            }, AppInfo.GetFileDownloadSettings(), cancellationToken).ConfigureAwait(false);

            // Advances by the expected size rather than the last reported bytes, so the next
            // file's cumulative figures line up with the precomputed total.
            completedPreviousFilesBytes += file.ExpectedSizeBytes;
        }

        return Result<NoJobPayload, NoJobFailure>.Success(NoJobPayload.Instance);
    }
}
