/*
 * Routes a job notification to the view models that track jobs, based on what the notification and
 * its jobs concern. Item-related notifications go to both the item-job view model and the
 * media-analysis view model. If any job is storage-related, the notification also goes to the
 * storage list. If any job is a scan or add-or-update job, an indexing refresh is scheduled. The
 * three checks are independent, so one notification can reach several targets, and the handler
 * returns an already-completed task.
 */
using System.Linq;
using Avalonia.Threading;
using BusinessLogic.Jobs;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.Mediator.Interfaces;
using UI.ViewModels;

namespace UI.Notifications.Jobs;

public sealed class JobNotificationHandler : INotificationHandler<JobNotification>
{
    private readonly ItemRelatedJobsViewModel _itemRelatedJobsViewModel;
    private readonly AnalyzingMediaJobsViewModel _analyzingMediaJobsViewModel;
    private readonly StorageListViewModel _storageListViewModel;
    private readonly JobManagerViewModel _jobManagerViewModel;

    public JobNotificationHandler
    (
        ItemRelatedJobsViewModel itemRelatedJobsViewModel,
        AnalyzingMediaJobsViewModel analyzingMediaJobsViewModel,
        StorageListViewModel storageListViewModel,
        JobManagerViewModel jobManagerViewModel
    )
    {
        _itemRelatedJobsViewModel = itemRelatedJobsViewModel;
        _analyzingMediaJobsViewModel = analyzingMediaJobsViewModel;
        _storageListViewModel = storageListViewModel;
        _jobManagerViewModel = jobManagerViewModel;
    }

    public Task Handle(JobNotification notification, CancellationToken cancellationToken = default)
    {
        var jobs = notification.Jobs;

        if (notification.IsItemRelatedJobNotification)
        {
            _itemRelatedJobsViewModel.Receive(notification);
            _analyzingMediaJobsViewModel.Receive(notification);
        }

        if (jobs.Any(job => job.IsStorageRelatedJob))
        {
            _storageListViewModel.Receive(notification);
        }

        if (jobs.Any(job => job.JobDefinition is ScanJob or AddOrUpdateItemsJob))
        {
            // Post queues the refresh to run on the Avalonia UI thread and returns without waiting
            // for it.
            Dispatcher.UIThread.Post(_jobManagerViewModel.RefreshIndexing);
        }

        return Task.CompletedTask;
    }
}
