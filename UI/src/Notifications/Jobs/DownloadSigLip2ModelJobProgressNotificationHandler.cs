/*
 * Forwards each download-progress notification for the embeddings model to its job view model on
 * the Avalonia UI thread.
 */
using Avalonia.Threading;
using BusinessLogic.Notifications.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels;

namespace UI.Notifications.Jobs;

public sealed class DownloadSigLip2ModelJobProgressNotificationHandler(
    ImageTextEmbeddingsModelDownloadJobViewModel imageTextEmbeddingsModelDownloadJobViewModel
    ) : INotificationHandler<DownloadSigLip2ModelJobProgressNotification>
{
    private readonly ImageTextEmbeddingsModelDownloadJobViewModel _imageTextEmbeddingsModelDownloadJobViewModel = imageTextEmbeddingsModelDownloadJobViewModel;
    
    public Task Handle(DownloadSigLip2ModelJobProgressNotification notification, CancellationToken cancellationToken = default)
    {
        Dispatcher.UIThread.Post(() => _imageTextEmbeddingsModelDownloadJobViewModel.UpdateProgress(notification));
        // Post does not wait, so Handle returns a completed task before the progress is shown.
        return Task.CompletedTask;
    }
}
