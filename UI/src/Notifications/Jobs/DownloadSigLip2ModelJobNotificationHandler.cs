/*
 * Keeps the embeddings-model download view model and the footer in step with the state of a
 * DownloadSigLip2ModelJob. It reacts to any job notification whose Jobs include such a job, not
 * only completions, and queues both updates onto the Avalonia UI thread.
 */
using Avalonia.Threading;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Option;
using UI.ViewModels;

namespace UI.Notifications.Jobs;

public sealed class DownloadSigLip2ModelJobNotificationHandler(
    FooterViewModel footerViewModel,
    ImageTextEmbeddingsModelDownloadJobViewModel imageTextEmbeddingsModelDownloadJobViewModel
    ) : INotificationHandler<JobNotification>
{
    private readonly FooterViewModel _footerViewModel = footerViewModel;
    private readonly ImageTextEmbeddingsModelDownloadJobViewModel _imageTextEmbeddingsModelDownloadJobViewModel = imageTextEmbeddingsModelDownloadJobViewModel;

    public async Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        // TryGetFirstJob yields an option, and only a Some carrying the job continues.
        if (notification.Jobs.TryGetFirstJob<DownloadSigLip2ModelJob>() is Some<IJob>(var job))
        {
            // Post queues the work and returns at once, so Handle can finish before the view
            // models change.
            Dispatcher.UIThread.Post(() =>
            {
                _imageTextEmbeddingsModelDownloadJobViewModel.UpdateFromJob(job);
                // This runs after the job view model update, inside the same UI-thread callback.
                _footerViewModel.RefreshImageTextEmbeddingsModelDownloadIncompleteVisibility();
            });
        }
    }
}
