/*
 * Describes the SigLip2 model download, taking its file list and directory from the SigLip2
 * constants.
 */
using Domain.Constants;
using Domain.Models;

namespace BusinessLogic.RequiredDownloads;

public sealed class SigLip2RequiredDownloadInfo : IRequiredDownloadInfo
{
    public IReadOnlyList<RequiredDownloadFile> Files => SigLip2.Files;

    public string DownloadName => "SigLip2 model";

    public string DownloadDirectoryPath => SigLip2.ModelDirectoryPath;
}
