/*
 * Keys that identify downloads the app requires; there is one entry, SigLip2.
 */
namespace BusinessLogic.RequiredDownloads;

public enum RequiredDownloadInfoKey
{
    SigLip2,
}
