/*
 * Backs the footer: it shows a warning while the SigLip2 model files are incomplete and no
 * download job for them is active, opens the related alert dialog when the warning is clicked, and
 * exposes the job manager view model. InitializeAsync refreshes the warning, the model download
 * job view and the indexing state, then shows the job manager, and DeinitializeAsync closes and
 * hides it. Both complete synchronously and return a finished task.
 */
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using BusinessLogic.Jobs;
using BusinessLogic.RequiredDownloads;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using UI.Interfaces;
using UI.Types;

namespace UI.ViewModels;

public partial class FooterViewModel : ViewModelBase
{
    private readonly IAlertDialog _imageTextEmbeddingsModelDownloadAlertDialog;
    private readonly IRequiredDownloadInfo _sigLip2RequiredDownloadInfo;
    private readonly IJobManager _jobManager;

    [ObservableProperty]
    private bool _isImageTextEmbeddingsModelDownloadIncompleteVisible;

    public FooterViewModel([FromKeyedServices(AlertDialogType.ImageTextEmbeddingsModelDownload)] IAlertDialog imageTextEmbeddingsModelDownloadAlertDialog,
                           [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo,
                           IJobManager jobManager,
                           JobManagerViewModel jobManagerViewModel)
    {
        _imageTextEmbeddingsModelDownloadAlertDialog = imageTextEmbeddingsModelDownloadAlertDialog;
        _sigLip2RequiredDownloadInfo = sigLip2RequiredDownloadInfo;
        _jobManager = jobManager;
        JobManagerViewModel = jobManagerViewModel;
    }

    public JobManagerViewModel JobManagerViewModel { get; }

    public Task InitializeAsync()
    {
        // States are refreshed before the job manager is made visible, so it does not appear with
        // stale values.
        RefreshImageTextEmbeddingsModelDownloadIncompleteVisibility();
            
        JobManagerViewModel.ImageTextEmbeddingsModelDownloadJobViewModel.Refresh();
        JobManagerViewModel.RefreshIndexing();
        JobManagerViewModel.IsVisible = true;
            
        return Task.CompletedTask;
    }

    public Task DeinitializeAsync()
    {
        // Closing before hiding means the panel starts closed when it is shown again.
        JobManagerViewModel.IsOpen = false;
        JobManagerViewModel.IsVisible = false;
        return Task.CompletedTask;
    }

    public void RefreshImageTextEmbeddingsModelDownloadIncompleteVisibility()
    {
        // With files missing and no active job the warning shows, and with files missing but a
        // download job running it stays hidden until the job state changes and this is called
        // again.
        IsImageTextEmbeddingsModelDownloadIncompleteVisible =
            !_sigLip2RequiredDownloadInfo.IsAllFilesAvailable && !_jobManager.HasActiveDownloadSigLip2ModelJob;
    }

    [RelayCommand]
    private async Task ImageTextEmbeddingsModelDownloadIncompleteClickedAsync()
    {
        // The main window is null outside a classic desktop lifetime, and it is passed to
        // ShowDialog as it is.
        var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        await _imageTextEmbeddingsModelDownloadAlertDialog.Create().ShowDialog<bool>(mainWindow);
    }
}
