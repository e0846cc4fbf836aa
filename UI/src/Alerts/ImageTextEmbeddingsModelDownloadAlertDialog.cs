/*
 * Builds an alert that offers to download the image-text embeddings model. The primary button
 * records acceptance in settings and queues a download job through the job manager. One secondary
 * button dismisses the alert, and another opens a documentation page in the default browser. The
 * injected settings, job manager and job factory are used only inside the primary button's
 * callback.
 */
using BusinessLogic.Jobs;
using Localization;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using UI.Helpers;
using UI.Interfaces;

namespace UI.Alerts;

public class ImageTextEmbeddingsModelDownloadAlertDialog : IAlertDialog
{
    private readonly Settings.ISettings _settings;
    private readonly FenleNex.Win.SharedDependencies.Utilities.JobProcessing.IJobManager _jobManager;
    private readonly DownloadSigLip2ModelJobFactory _downloadSigLip2ModelJobFactory;

    public ImageTextEmbeddingsModelDownloadAlertDialog(Settings.ISettings settings, FenleNex.Win.SharedDependencies.Utilities.JobProcessing.IJobManager jobManager, DownloadSigLip2ModelJobFactory downloadSigLip2ModelJobFactory)
    {
        _settings = settings;
        _jobManager = jobManager;
        _downloadSigLip2ModelJobFactory = downloadSigLip2ModelJobFactory;
    }

    public FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog Create()
    {
        return FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog
            .Create(Localized.ImageTextEmbeddingsModelDownloadAlertTitle, Localized.ImageTextEmbeddingsModelDownloadAlertDescription)
            .WithBannerImage(UIDefines.VisionModelImage)
            .WithPrimaryButton(Localized.ImageTextEmbeddingsModelDownloadAlertInstallNow, async () =>
            {
                // Acceptance is saved before the job is queued, so it stays recorded even if
                // queuing throws.
                _settings.SetHasAcceptedImageTextEmbeddingsModelDownload(true);
                // Repeated clicks, or an earlier acceptance that is still downloading, add no
                // second job while one is active.
                if (!_jobManager.HasActiveDownloadSigLip2ModelJob) await _jobManager.AddJob(_downloadSigLip2ModelJobFactory());
            })
            .WithSecondaryButton(Localized.ImageTextEmbeddingsModelDownloadAlertLater)
            .WithSecondaryButton(Localized.ImageTextEmbeddingsModelDownloadAlertLearnMore, () => FileFolderHelper.ShowUrlInWindowsDefaultBrowser("https://vendor.example/app/canopy/docs"), false);
    }
}
