/*
 * Progress for one file in a multi-file SigLip2 model download, plus running byte totals across
 * all of the files, sent as a mediator notification.
 */
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;

namespace BusinessLogic.Notifications.Jobs;

public record DownloadSigLip2ModelJobProgressNotification(
    string FileName,
    long CurrentFileBytesDownloaded,
    long CurrentFileTotalBytes,
    int FileIndex,
    int FileCount,
    long CumulativeBytesDownloaded,
    long CumulativeTotalBytes) : INotification;
