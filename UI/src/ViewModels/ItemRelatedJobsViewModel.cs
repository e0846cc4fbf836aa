/*
 * Tracks metadata, thumbnail and poster-thumbnail jobs for the footer's media-processing entry,
 * reusing the base class's batching and counting. Pausing or resuming acts on all three job
 * selectors together, so the three job kinds are always paused or resumed as one group.
 */
using BusinessLogic.Jobs;
using Localization;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace UI.ViewModels;

public sealed class ItemRelatedJobsViewModel : ItemJobProgressViewModel
{
    private IJobSelector<MetadataJob> _metadataJobSelector;
    private IJobSelector<GenerateThumbnailsJob> _generateThumbnailsJobSelector;
    private IJobSelector<GeneratePosterThumbnailJob> _generatePosterThumbnailJobSelector;

    public ItemRelatedJobsViewModel(
        IJobSelector<MetadataJob> metadataJobSelector,
        IJobSelector<GenerateThumbnailsJob> generateThumbnailsJobSelector,
        IJobSelector<GeneratePosterThumbnailJob> generatePosterThumbnailJobSelector)
    {
        _metadataJobSelector = metadataJobSelector;
        _generateThumbnailsJobSelector = generateThumbnailsJobSelector;
        _generatePosterThumbnailJobSelector = generatePosterThumbnailJobSelector;
    }

    public override string ActivityLabel => Localized.FooterActivityProcessingMedia;

    /// <summary>
    /// Only these three definition types pass the base class's filter, so any other job is ignored
    /// by both Receive and ApplyPendingUpdates.
    /// </summary>
    protected override bool Tracks(IJobDefinition definition) => definition is MetadataJob or GeneratePosterThumbnailJob or GenerateThumbnailsJob;

    /// <summary>
    /// Each selector gets the same call, so no job kind keeps running while the others are paused.
    /// </summary>
    protected override void SetPaused(bool isPaused)
    {
        if (isPaused)
        {
            _metadataJobSelector.Pause();
            _generateThumbnailsJobSelector.Pause();
            _generatePosterThumbnailJobSelector.Pause();
        }
        else
        {
            _metadataJobSelector.Resume();
            _generateThumbnailsJobSelector.Resume();
            _generatePosterThumbnailJobSelector.Resume();
        }
    }
}
