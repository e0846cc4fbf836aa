/*
 * Mirrors the SigLip2 model download job for the UI. Refresh asks the job manager whether a
 * download is active, UpdateFromJob reacts to a job becoming active or inactive, and
 * UpdateProgress turns byte counts into a percentage. These paths and the cancel command share
 * Progress and State, and each path that ends the download resets Progress to 0 as it hides the
 * view.
 */
using System.Threading.Tasks;
using BusinessLogic.Jobs;
using BusinessLogic.Notifications.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Option;

namespace UI.ViewModels;

public partial class ImageTextEmbeddingsModelDownloadJobViewModel : ViewModelBase
{
    private readonly IJobManager _jobManager;

    public ImageTextEmbeddingsModelDownloadJobViewModel(IJobManager jobManager)
    {
        _jobManager = jobManager;
    }

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private JobState _state;

    public void Refresh()
    {
        State = _jobManager.HasActiveDownloadSigLip2ModelJob
            ? JobState.Running
            : JobState.Hidden;
    }

    public void UpdateFromJob(IJob job)
    {
        if (!job.IsActive)
        {
            Progress = 0;
            State = JobState.Hidden;
            return;
        }
        
        State = JobState.Running;
    }

    public void UpdateProgress(DownloadSigLip2ModelJobProgressNotification notification)
    {
        // A non-positive total reports 0 and leaves State unchanged, which also keeps the division
        // below from dividing by zero.
        if (notification.CumulativeTotalBytes <= 0)
        {
            Progress = 0;
            return;
        }
        
        // Casting the numerator makes the division floating-point. For example, 50 of 200 bytes
        // gives 25.0 instead of being truncated to 0.
        Progress = (double)notification.CumulativeBytesDownloaded / notification.CumulativeTotalBytes * 100;
        State = JobState.Running;
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        // When no download job is active this does nothing. Otherwise the view is hidden only
        // after the cancellation has been awaited.
        if (_jobManager.GetActiveDownloadSigLip2ModelJob() is not Some<IJob>(var job))
        {
            return;
        }

        await _jobManager.CancelJobAsync(job.Identifier);
        Progress = 0;
        State = JobState.Hidden;
    }
}
