/*
 * Drives a single Avalonia update dialog for the NetSparkle updater. The same instance serves as
 * the UI factory and as every window it hands back, so the checking, update-available,
 * download-progress and result screens are successive states of one view model rather than
 * separate windows. Updater callbacks set Title, Description and CurrentUpdateState, and the state
 * alone decides which buttons, progress indicator and percentage the view shows. Button commands
 * write Result and raise UserResponded or DownloadProcessCompleted back to the updater. Show opens
 * the window once through the dialog provider, and Close tears it down only when Result is
 * RemindMeLater or SkipUpdate, which keeps the window alive from the download choice through
 * installation.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.UpdateController.Localization;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.UpdateDialog.ViewModels;

/// <summary>
///     ViewModel that connects to the NetSparkle AutoUpdater, responding when updates are found
///     and representing the result back to the AutoUpdater as a <see cref="UpdateAvailableResult" />
/// </summary>
public partial class UpdateDialogViewModel :
    ObservableObject,
    IUpdateUI,
    IUIFactory,
    ICheckingForUpdates,
    IUpdateAvailable,
    IDownloadProgress
{
    private readonly IDialogProvider _dialogProvider;
    private readonly string          _applicationName;
    private readonly Version         _applicationVersion;
    /// <summary>
    /// Set by Show and cleared by Close, so a repeated Show does not open a second window and Close
    /// does nothing when none is open.
    /// </summary>
    private          bool            _isVisible;
    private readonly Dispatcher      _dispatcher;
    /// <summary>
    /// Release notes address of the offered item, kept so the navigation filter lets exactly that
    /// page load inside the embedded view.
    /// </summary>
    private          string          _releaseNotesUrl;

    public NativeWebViewViewModel ReleaseNotesBrowser { get; }

    [ObservableProperty]
    private int _widthDialog = 600;

    [ObservableProperty]
    private int _heightDialog = 470;

    /// <summary>
    /// Text form of DownloadProgress, for example 42 becomes "42%"; it is refreshed through the
    /// notification declared on the progress field.
    /// </summary>
    public string DownloadProgressPercentage => $"{DownloadProgress}%";

    [ObservableProperty]
    private Bitmap _applicationLogo;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private bool _checkUpdatesVisibility = true;

    [ObservableProperty]
    private bool _updatesAvailableVisibility;

    public bool CheckIndicatorVisible => CurrentUpdateState == UpdateState.Checking;

    /// <summary>
    /// Every change re-raises change notifications for the six computed visibility flags, so the
    /// view re-evaluates them with no further code; a new derived flag needs its own attribute
    /// here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemindMeLaterVisible))]
    [NotifyPropertyChangedFor(nameof(DownloadUpdateVisible))]
    [NotifyPropertyChangedFor(nameof(InstallUpdateVisible))]
    [NotifyPropertyChangedFor(nameof(CancelUpdateVisible))]
    [NotifyPropertyChangedFor(nameof(PercentageVisible))]
    [NotifyPropertyChangedFor(nameof(CheckIndicatorVisible))]
    private UpdateState _currentUpdateState;

    public bool RemindMeLaterVisible => CurrentUpdateState == UpdateState.UpdateAvailable;
    public bool DownloadUpdateVisible => CurrentUpdateState == UpdateState.UpdateAvailable;


    public bool InstallUpdateVisible => CurrentUpdateState == UpdateState.Installing;

    /// <summary>
    /// Cancel is offered while downloading or installing, and as the dismiss button on the error
    /// and up-to-date screens.
    /// </summary>
    public bool CancelUpdateVisible => CurrentUpdateState is UpdateState.Downloading
                                                          or UpdateState.Installing
                                                          or UpdateState.ErrorMessage
                                                          or UpdateState.VersionUpToDate;

    public bool PercentageVisible => CurrentUpdateState is UpdateState.Downloading or UpdateState.Installing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressPercentage))]
    private int _downloadProgress;

    [ObservableProperty]
    private AppCastItem _currentItem;
    
    /// <summary>
    ///     Creates a new instance of the <see cref="UpdateDialogViewModel" /> class
    /// </summary>
    /// <param name="applicationName"> The name of the application being updated. </param>
    /// <param name="dialogIcon"> The icon displayed on the top left of the window.</param>
    /// <param name="nativeWebViewViewModelFactory">Factory used to instantiate the embedded native web view for release notes rendering.</param>
    /// <param name="windowsWebView2UserDataFolder">Optional Windows-only user data folder for WebView2.</param>
    public UpdateDialogViewModel(string applicationName,
        Bitmap                          dialogIcon,
        Dispatcher                      dispatcher,
        IDialogProvider                 dialogProvider,
        NativeWebViewViewModelFactory   nativeWebViewViewModelFactory,
        string?                         windowsWebView2UserDataFolder = null)
    {
        _dialogProvider      = dialogProvider;
        ApplicationLogo      = dialogIcon;
        _applicationName     = applicationName;
        _dispatcher          = dispatcher;
        // The current version comes from the entry assembly, not from the updater's currentVersion
        // argument, and feeds both the up-to-date text and the version comparison.
        _applicationVersion  = Assembly.GetEntryAssembly().GetName().Version;
        // The web view starts with no source; SetLatestUpdate points it at the release notes once
        // an item is known, and the filter decides which later navigations stay inside it.
        ReleaseNotesBrowser  = nativeWebViewViewModelFactory.Create(null, windowsWebView2UserDataFolder);
        ReleaseNotesBrowser.SetNavigationFilter(DivertExternalLinksToDefaultBrowser);
    }

    #region Commands
    [RelayCommand]
    private void CancelUpdate()
    {
        // Result is set to RemindMeLater first so that the result check in Close passes.
        Result = UpdateAvailableResult.RemindMeLater;
        DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(isNowUpdating: false));
        // During download or install the window stays open after the event with isNowUpdating
        // false; only the error and up-to-date screens are closed here.
        if (CurrentUpdateState is UpdateState.VersionUpToDate or UpdateState.ErrorMessage)
        {
            Close();
        }
    }

    [RelayCommand]
    private void RemindMeLater()
    {
        Result = UpdateAvailableResult.RemindMeLater;
        // The updater receives the choice together with the offered item before the window closes.
        UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
        Close();
    }


    [RelayCommand]
    private void DownloadUpdate()
    {
        Result = UpdateAvailableResult.InstallUpdate;
        UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
        // Result is InstallUpdate here, so the result check in Close fails and the window stays
        // open, letting the same dialog move on to the Downloading state set by
        // CreateProgressWindow.
        Close();
    }

    [RelayCommand]
    private void InstallUpdate()
    {
        DownloadProcessCompleted?.Invoke(this, new DownloadInstallEventArgs(isNowUpdating: true));
        
        // This event handler should not close, because it's waiting for the application to exit!
    }
    
    #endregion
    
    #region NetSparkleUIFactory

    /// <summary>
    ///     Gets or sets a value indicating whether or not release notes should be hidden to the user
    /// </summary>
    public bool HideReleaseNotes { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether or not the user should be given the ability to skip the update
    /// </summary>
    public bool HideSkipButton { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether or not the user should be given the ability to be reminded about the update
    ///     later
    /// </summary>
    public bool HideRemindMeLaterButton { get; set; }

    /// <summary>
    ///     Gets or sets the HTML template to use when generating the release notes.
    ///     Use {0} for the background color, {1} for the foreground color, and {2} for release notes
    /// </summary>
    public string ReleaseNotesHTMLTemplate { get; set; }

    /// <summary>
    ///     Gets or sets the additional HTML to include in the header of the release notes (useful for CSS)
    /// </summary>
    public string AdditionalReleaseNotesHeaderHTML { get; set; }

    public bool CanShowToastMessages() => true;

    /// <summary>
    /// The titles are ignored; this instance is returned as the progress window and switches to the
    /// Downloading state, which shows the percentage and the cancel button.
    /// </summary>
    public IDownloadProgress CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
    {
        CurrentUpdateState = UpdateState.Downloading;
        return this;
    }

    public IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem>     updates,
                                                        ISignatureVerifier    signatureVerifier,
                                                        string                currentVersion            = "",
                                                        string                appName                   = "the application",
                                                        bool                  isUpdateAlreadyDownloaded = false)
    {
       // The title uses the constructor's application name, not appName; the state is set before
       // the list is read, so it changes even when the list is empty.
       Title = string.Format(Localized.UpdateAvailable, _applicationName); 
       CurrentUpdateState = UpdateState.UpdateAvailable;
       SetLatestUpdate(updates);
       return this;
    }

    public void ShowCannotDownloadAppcast(string appcastUrl)
    {
        Title              = Localized.ErrorGeneralError;
        // The application name is inserted in lower case.
        Description        = string.Format(Localized.CannotDownloadAppcast, _applicationName.ToLower());
        CurrentUpdateState = UpdateState.ErrorMessage;
    }

    public ICheckingForUpdates ShowCheckingForUpdates()
    {
        Title              = Localized.CheckingUpdates;
        CurrentUpdateState = UpdateState.Checking;
        return this;
    }

    public void ShowDownloadErrorMessage(string message, string appcastUrl)
    {
        // Only the text changes; title and state stay as they were.
        Description = message;
    }

    public void ShowToast(Action clickHandler)
    {
    }

    public void ShowUnknownInstallerFormatMessage(string downloadFileName)
    {
        Description = string.Format(Localized.UnknownInstallerFormatMessage, downloadFileName);
    }

    public void ShowVersionIsSkippedByUserRequest()
    {
    }

    public void ShowVersionIsUpToDate()
    {
        Title = Localized.VersionIsUpToDateTitle;
        Description = string.Format(Localized.VersionIsUpToDate,  _applicationName, FormatVersion(_applicationVersion));
        CurrentUpdateState = UpdateState.VersionUpToDate;
    }

    public void Shutdown()
    {
        // Does nothing unless the app runs under a classic desktop lifetime.
        var app = Application.Current;
        if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    public event EventHandler UpdatesUIClosing;

    #endregion

    #region INetSparkleUI

    public void Show()
    {
        if (!_isVisible)
        {
            var app = Application.Current;
            Window? window = null;
            // The main window is passed as owner when there is a desktop lifetime; otherwise null
            // is passed.
            if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                window = desktop.MainWindow;
            }

            // Title and logo are passed as they stand at the moment Show runs.
            _dialogProvider.ShowWindow<UpdateDialogViewModel>(Title, ApplicationLogo, window, this);
            _isVisible = true;
        }
    }

    public void Close()
    {
        // Closing only for RemindMeLater or SkipUpdate means an InstallUpdate result leaves the
        // window open, and a Close before any Show does nothing.
        if (_isVisible &&
            Result.In(UpdateAvailableResult.RemindMeLater, UpdateAvailableResult.SkipUpdate))
        {
            // The close runs through the dispatcher given at construction, and the flag is cleared
            // only after Invoke returns.
            _dispatcher.Invoke(() =>
            {
                _dialogProvider.CloseWindow();
            });
            _isVisible = false;
        }
    }

    public UpdateAvailableResult Result { get; set; }
    public event UserRespondedToUpdate? UserResponded;

    public void BringToFront()
    {
    }
    #endregion

    #region Unused / Deprecated methods
    void IUpdateAvailable.HideReleaseNotes()
    {
    }

    void IUpdateAvailable.HideRemindMeLaterButton()
    {
    }

    void IUpdateAvailable.HideSkipButton()
    {
    }

    public event DownloadInstallEventHandler? DownloadProcessCompleted;
    #endregion

    #region IDownloadProgress
    /// <summary>
    /// The message replaces Description and true is returned without changing the state.
    /// </summary>
    public bool DisplayErrorMessage(string errorMessage)
    {
        Description = errorMessage;
        return true;
    }

    public void FinishedDownloadingFile(bool isDownloadedFileValid)
    {
        // The bar is set to 100 whether or not the file is valid.
        DownloadProgress = 100;
        if (!isDownloadedFileValid)
        {
            // An invalid file switches to the error screen with the general title; Description
            // keeps whatever text was last set.
            Title              = Localized.ErrorGeneralError;
            CurrentUpdateState = UpdateState.ErrorMessage;
            return;
        }
        // A valid file reaches Installing, which shows the install and cancel buttons along with
        // the percentage.
        CurrentUpdateState = UpdateState.Installing;
    }

    public void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args)
    {
        // Copies the updater's percentage; the field's notification then refreshes
        // DownloadProgressPercentage.
        DownloadProgress = args.ProgressPercentage;
    }

    public void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled)
    {
    }
    #endregion

    #region Private methods

    private void SetLatestUpdate(List<AppCastItem> updates)
    {
        // An empty list leaves item, text and panel visibility untouched.
        if (updates.Count > 0)
        {
            // Only the first entry in the list is offered.
            CurrentItem = updates.First();
            // The appcast version string must be parseable by Version, or this constructor throws.
            Version itemVersion = new Version(CurrentItem.Version);
            Description = string.Format(Localized.UpdateDescription, _applicationName, 
                FormatVersion(itemVersion, _applicationVersion), FormatVersion(_applicationVersion, itemVersion));
            
            if (CurrentItem?.ReleaseNotesLink != null)
            {
                _releaseNotesUrl = CurrentItem.ReleaseNotesLink;
                ReleaseNotesBrowser.SetNativeWebViewSource(CurrentItem.ReleaseNotesLink);
            }

            // Swaps the checking panel for the update panel.
            UpdatesAvailableVisibility = true;
            CheckUpdatesVisibility = false;
        }
    }

    private bool DivertExternalLinksToDefaultBrowser(Uri uri)
    {
        // The release notes page itself, compared as the text Uri.ToString produces, stays in the
        // view, and any http or https address also stays while the web view is not yet ready;
        // everything else goes to the system browser and false is returned.
        if (uri.ToString() == _releaseNotesUrl
            || (!ReleaseNotesBrowser.IsNativeWebViewReady && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)))
        {
            return true;
        }

        OpenInDefaultBrowser(uri);
        return false;
    }

    private static void OpenInDefaultBrowser(Uri uri)
    {
        var app = Application.Current;
        if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The launch is started without being awaited; with no main window nothing opens.
            desktop.MainWindow?.Launcher.LaunchUriAsync(uri);
        }
    }

    private string FormatVersion(Version version, Version? compareVersion = null)
    {
        // Only one trailing ".0" is trimmed: 1.2.0 gives "1.2", 3.0.0 gives "3.0", and 1.2.10 is
        // unchanged.
        string result = $"{version.Major}.{version.Minor}.{version.Build}";
        if (result.EndsWith(".0"))
        {
            result = result.Remove(result.Length - 2);
        }

        if (compareVersion == null)
        {
            return $"{result} ({version.Revision})";
        }

        // The comparison version is trimmed the same way so both strings are compared in the same
        // form.
        string compareResult = $"{compareVersion.Major}.{compareVersion.Minor}.{compareVersion.Build}";
        if (compareResult.EndsWith(".0"))
        {
            compareResult = compareResult.Remove(compareResult.Length - 2);
        }

        // Equal short forms would read the same, so the revision is added to tell the two versions
        // apart.
        if (result == compareResult)
        {
            return $"{result} ({version.Revision})";
        }

        return result;
    }
    #endregion
}
