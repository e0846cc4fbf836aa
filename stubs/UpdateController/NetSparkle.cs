// Stand-in for the NetSparkleUpdater 3 types the project calls (the package is not served): the appcast item,
// the enums, event arguments and the UI interfaces that the component library's update dialog implements.
namespace NetSparkleUpdater
{
    using NetSparkleUpdater.Events;

    /// <summary>One &lt;item&gt; of a Sparkle appcast.</summary>
    public class AppCastItem
    {
        /// <summary>
        /// This stub's AppCastItem has only these ten settable properties and nothing else, while
        /// NetSparkle's AppCastItem carries further appcast data, such as the item's description
        /// and MIME type.
        /// </summary>
        public string? Title { get; set; }
        public string? Version { get; set; }
        public string? ReleaseNotesLink { get; set; }
        public string? DownloadLink { get; set; }
        public string? DownloadSignature { get; set; }
        public long UpdateSize { get; set; }
        public DateTime PublicationDate { get; set; }
        public string? OperatingSystem { get; set; }
        public string? Channel { get; set; }
        public bool IsCriticalUpdate { get; set; }
    }

    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);
}

namespace NetSparkleUpdater.Enums
{
    public enum UpdateAvailableResult { None, InstallUpdate, SkipUpdate, RemindMeLater }

    public enum SecurityMode { Unsafe, UseIfPossible, Strict, OnlyVerifySoftwareDownloads, OnlyVerifyAppCast }
}

namespace NetSparkleUpdater.Events
{
    using NetSparkleUpdater.Enums;

    public class DownloadInstallEventArgs(bool isNowUpdating) : EventArgs
    {
        public bool IsNowUpdating { get; } = isNowUpdating;
    }

    public delegate void DownloadInstallEventHandler(object sender, DownloadInstallEventArgs args);

    public class UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem updateItem) : EventArgs
    {
        public UpdateAvailableResult Result { get; } = result;
        public AppCastItem UpdateItem { get; } = updateItem;
    }

    public class ItemDownloadProgressEventArgs(int progressPercentage, object? userState, long bytesReceived, long totalBytesToReceive) : EventArgs
    {
        public int ProgressPercentage { get; } = progressPercentage;
        public object? UserState { get; } = userState;
        public long BytesReceived { get; } = bytesReceived;
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }
}

namespace NetSparkleUpdater.Interfaces
{
    using NetSparkleUpdater.Enums;
    using NetSparkleUpdater.Events;

    /// <summary>
    /// This stub's interface declares no members, while NetSparkle's ISignatureVerifier declares
    /// members for the security mode, for whether valid key information is present and for
    /// verifying signatures.
    /// </summary>
    public interface ISignatureVerifier { }

    public interface IUIFactory
    {
        bool HideReleaseNotes { get; set; }
        bool HideSkipButton { get; set; }
        bool HideRemindMeLaterButton { get; set; }
        string ReleaseNotesHTMLTemplate { get; set; }
        string AdditionalReleaseNotesHeaderHTML { get; set; }
        IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion = "", string appName = "the application", bool isUpdateAlreadyDownloaded = false);
        IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload);
        ICheckingForUpdates ShowCheckingForUpdates();
        void ShowUnknownInstallerFormatMessage(string downloadFileName);
        void ShowVersionIsUpToDate();
        void ShowVersionIsSkippedByUserRequest();
        void ShowCannotDownloadAppcast(string appcastUrl);
        bool CanShowToastMessages();
        void ShowToast(Action clickHandler);
        void ShowDownloadErrorMessage(string message, string appcastUrl);
        void Shutdown();
    }

    public interface ICheckingForUpdates
    {
        event EventHandler UpdatesUIClosing;
        void Show();
        void Close();
    }

    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate UserResponded;
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        void Show();
        void HideReleaseNotes();
        void HideRemindMeLaterButton();
        void HideSkipButton();
        void BringToFront();
        void Close();
    }

    public interface IDownloadProgress
    {
        event DownloadInstallEventHandler DownloadProcessCompleted;
        void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled);
        void Show();
        void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args);
        void Close();
        void FinishedDownloadingFile(bool isDownloadedFileValid);
        bool DisplayErrorMessage(string errorMessage);
    }
}
