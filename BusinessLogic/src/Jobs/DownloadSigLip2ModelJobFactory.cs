/*
 * Parameterless factory delegate that produces a job to download the SigLip2 model.
 */
namespace BusinessLogic.Jobs;

public delegate DownloadSigLip2ModelJob DownloadSigLip2ModelJobFactory();
