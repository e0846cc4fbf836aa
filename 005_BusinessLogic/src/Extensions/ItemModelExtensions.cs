using Domain.Models;
using Domain.Types;

namespace BusinessLogic.Extensions;

public static class ItemModelExtensions
{
    public static bool CanAddMetadataJob(this ItemModel itemModel) => itemModel.CanAdd(ProcessedItemJobs.MetadataExtraction);

    public static bool CanAddPosterThumbnailJob(this ItemModel itemModel) => itemModel.CanAdd(ProcessedItemJobs.PosterIntraframeThumbnail);

    /// <summary>
    /// Sprite sheets also depend on metadata extraction and the poster thumbnail, so a failure in
    /// either blocks them.
    /// </summary>
    public static bool CanAddThumbnailsJob(this ItemModel itemModel)
    {
        var baseCanAdd = itemModel.CanAdd(ProcessedItemJobs.ThumbnailsSpriteSheet);

        return baseCanAdd
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.MetadataExtraction)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.PosterIntraframeThumbnail);
    }

    /// <summary>
    /// Embeddings additionally require that the sprite sheet job has not failed.
    /// </summary>
    public static bool CanAddImageEmbeddingJob(this ItemModel itemModel)
    {
        var baseCanAdd = itemModel.CanAdd(ProcessedItemJobs.ImageEmbeddingCalculator);

        return baseCanAdd
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.MetadataExtraction)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.PosterIntraframeThumbnail)
            && !itemModel.FailedJobs.HasFlag(ProcessedItemJobs.ThumbnailsSpriteSheet);
    }

    /// <summary>
    /// A job may be added only if it has neither succeeded nor failed before, so a failed job is
    /// never retried from here.
    /// </summary>
    private static bool CanAdd(this ItemModel itemModel, ProcessedItemJobs job) =>
        !itemModel.ProcessedJobs.HasFlag(job)
        && !itemModel.FailedJobs.HasFlag(job);
}
