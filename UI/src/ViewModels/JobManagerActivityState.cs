/*
 * Activity states the job manager can report, including a state for multiple activities.
 */
namespace UI.ViewModels
{
    public enum JobManagerActivityState
    {
        Ready,
        DownloadingVisualModel,
        ProcessingMedia,
        Paused,
        MultipleActivities,
        Indexing,
        AnalyzingMedia
    }
}
