/*
 * Shows footer progress for image embedding jobs: Tracks counts only ImageEmbeddingJob
 * definitions, the label reads as analyzing media, and pausing or resuming goes to the shared
 * selector for those jobs.
 */
using BusinessLogic.Jobs;
using Localization;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;

namespace UI.ViewModels;

public sealed class AnalyzingMediaJobsViewModel : ItemJobProgressViewModel
{
    private readonly IJobSelector<ImageEmbeddingJob> _jobSelector;

    public AnalyzingMediaJobsViewModel(IJobSelector<ImageEmbeddingJob> jobSelector)
    {
        _jobSelector = jobSelector;
    }

    public override string ActivityLabel => Localized.FooterActivityAnalyzingMedia;

    protected override bool Tracks(IJobDefinition definition) => definition is ImageEmbeddingJob;

    /// <summary>
    /// No paused flag is kept here, so the selector alone holds whether embedding jobs run or wait.
    /// </summary>
    protected override void SetPaused(bool isPaused)
    {
        if (isPaused)
        {
            _jobSelector.Pause();
        }
        else
        {
            _jobSelector.Resume();
        }
    }
}
