/*
 * Decides whether a processing job may still be queued for an item, using its ProcessedJobs and
 * FailedJobs flag sets. A job qualifies only if it has neither completed nor failed. Thumbnail and
 * embedding jobs also require that the jobs before them have not failed.
 */
using Domain.Models;
using Domain.Types;

namespace BusinessLogic.Extensions;

public static class ItemModelExtensions
{
    public static bool CanAddMetadataJob(this ItemModel itemModel) => itemModel.CanAdd(ProcessedItemJobs.MetadataJob);

    public static bool CanAddPosterThumbnailJob(this ItemModel itemModel) => itemModel.CanAdd(ProcessedItemJobs.GeneratePosterThumbnailJob);

    public static bool CanAddThumbnailsJob(this ItemModel itemModel)
    {
        var baseCanAdd = itemModel.CanAdd(ProcessedItemJobs.GenerateThumbnailsJob);

        // For example, if FailedJobs contains MetadataJob, thumbnails are blocked even though
        // GenerateThumbnailsJob itself never ran.
        return baseCanAdd
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.MetadataJob)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.GeneratePosterThumbnailJob);
    }

    public static bool CanAddImageEmbeddingJob(this ItemModel itemModel)
    {
        var baseCanAdd = itemModel.CanAdd(ProcessedItemJobs.ImageEmbeddingJob);

        return baseCanAdd
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.MetadataJob)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.GeneratePosterThumbnailJob)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.GenerateThumbnailsJob);
    }

    /// <summary>
    /// HasFlag is true when every bit of job is set in the flags, so a single-bit job checks
    /// membership.
    /// </summary>
    private static bool CanAdd(this ItemModel itemModel, ProcessedItemJobs job) =>
        !itemModel.ProcessedJobs.HasFlag(job)
        && !itemModel.FailedJobs.HasFlag(job);
}
