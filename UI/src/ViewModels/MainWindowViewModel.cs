/*
 * Gates application startup on licensing, then brings up the business logic and the child view
 * models behind the main window, chooses the ribbon banner, and tears it all down on exit. The
 * constructor builds a LicenseWizardStartup from callbacks: license check, permission test, wizard
 * display, licensed initialization, deinitialization and shutdown. Both InitializeAsync and every
 * LicenseChangedEvent go through HandleLicenseAsync, which holds IsInitializing true while the
 * startup runs. IsInitializing is mirrored onto the native menu and gates the test commands.
 * Dispose sets _disposed, which the callbacks check so that work queued before disposal does
 * nothing afterwards.
 */
using System.Diagnostics;
using BusinessLogic.Features.Deinitialize;
using BusinessLogic.Features.Initialize;
using BusinessLogic.Interfaces;
using BusinessLogic.Jobs;
using BusinessLogic.RequiredDownloads;
using Localization;
using LicenseController = FenleNex.Win.SharedDependencies.LicenseController.License.LicenseController;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain;
using Domain.Constants;
using Domain.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sentry;
using Settings;

using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Ribbon;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts;
using FenleNex.Win.SharedDependencies.Utilities.CQRS;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using FenleNex.Win.SharedDependencies.Utilities.JobProcessing;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using UI.Helpers;
using UI.Interfaces;
using UI.Types;
using UI.ViewModels.Interfaces;

namespace UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly ICommandHandler<InitializeCommand> _initializeCommandHandler;
    private readonly ICommandHandler<AddJobsNotRequiringStorageCommand> _addJobsNotRequiringStorageCommandHandler;
    private readonly ICommandHandler<DeinitializeCommand> _deinitializeCommandHandler;
    private readonly LicenseController _licenseController;
    private readonly IUpdateController _updateController;
    private readonly IJobManager _jobManager;
    private readonly LicenseWizardStartup _licenseStartup;
    private readonly IClipViewerService _clipViewerService;
    private readonly ISettings _settings;
    private readonly IRequiredDownloadInfo _sigLip2RequiredDownloadInfo;
    private readonly IAlertDialog _imageTextEmbeddingsModelDownloadAlertDialog;
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly NativeMenuViewModel _applicationMenu;
    /// <summary>
    /// Set once by Dispose and never cleared. The license check callback, HandleLicenseAsync and
    /// ShowLicenseWizardAsync all read it to stop work that is queued or awaited across disposal.
    /// </summary>
    private bool _disposed;

    [ObservableProperty]
    private Bitmap? _icon;
    
    [ObservableProperty]
    private RibbonViewModel _ribbonViewModel;

    public InspectorViewModel InspectorViewModel { get; }

    public ToolbarViewModel ToolbarViewModel { get; }

    public NativeMenuViewModel NativeMenuViewModel { get; }

    public SidebarViewModel SidebarViewModel { get; }

    public ClipViewerViewModel ClipViewerViewModel { get; }

    public FooterViewModel FooterViewModel { get; }
    
    public MainWindowViewModel(
        ICommandHandler<InitializeCommand> initializeCommandHandler,
        ICommandHandler<AddJobsNotRequiringStorageCommand> addJobsNotRequiringStorageCommandHandler,
        ICommandHandler<DeinitializeCommand> deinitializeCommandHandler,
        LicenseController licenseController,
        InspectorViewModel inspectorViewModel,
        ToolbarViewModel toolbarViewModel,
        NativeMenuViewModel nativeMenuViewModel,
        SidebarViewModel sidebarViewModel,
        ClipViewerViewModel clipViewerViewModel,
        FooterViewModel footerViewModel,
        IUpdateController updateController,
        IJobManager jobManager,
        IClipViewerService clipViewerService,
        ISettings settings,
        [FromKeyedServices(AlertDialogType.ImageTextEmbeddingsModelDownload)] IAlertDialog imageTextEmbeddingsModelDownloadAlertDialog,
        [FromKeyedServices(RequiredDownloadInfoKey.SigLip2)] IRequiredDownloadInfo sigLip2RequiredDownloadInfo,
        IPostHogService postHogService,
        ILogger<MainWindowViewModel> logger)
    {
        _initializeCommandHandler = initializeCommandHandler;
        _addJobsNotRequiringStorageCommandHandler = addJobsNotRequiringStorageCommandHandler;
        _deinitializeCommandHandler = deinitializeCommandHandler;
        _licenseController = licenseController;
        _logger = logger;

        _applicationMenu = nativeMenuViewModel;
        // The menu is put into the initializing state here because _isInitializing starts as true,
        // and OnIsInitializingChanged only runs when the value changes, so it would not sync the
        // menu for that first value.
        _applicationMenu.IsInitializing = true;
        
        InspectorViewModel = inspectorViewModel;
        ToolbarViewModel = toolbarViewModel;
        SidebarViewModel = sidebarViewModel;
        ClipViewerViewModel = clipViewerViewModel;
        FooterViewModel = footerViewModel;
        NativeMenuViewModel = nativeMenuViewModel;
        Icon = UIDefines.AppIcon64;
        _updateController = updateController;
        _jobManager = jobManager;
        // The license check callback yields first, so the check runs after its caller has resumed.
        // It then checks _disposed again because the instance may have been disposed during that
        // yield.
        _licenseStartup = new LicenseWizardStartup(
            async () =>
            {
                await Task.Yield();
                if (!_disposed)
                {
                    await _licenseController.CheckLicense();
                }
            },
            IsLicenseAllowed,
            ShowLicenseWizardAsync,
            InitializeLicensedAsync,
            DeinitializeLicensedAsync,
            Shutdown);
        _clipViewerService = clipViewerService;
        _settings = settings;
        _sigLip2RequiredDownloadInfo = sigLip2RequiredDownloadInfo;
        _imageTextEmbeddingsModelDownloadAlertDialog = imageTextEmbeddingsModelDownloadAlertDialog;
        // The backing field is assigned rather than the generated property, so no change
        // notification is raised during construction.
        _ribbonViewModel = new RibbonViewModel();

        // Dispose removes this handler again; until then the controller holds a reference to this
        // instance and can call it.
        _licenseController.LicenseChangedEvent += LicenseController_LicenseChanged;

        postHogService.AppStartMetric();
    }

    /// <summary>
    /// Startup path: licenseChanged is false, so RunAsync is asked to check the license itself.
    /// </summary>
    public Task InitializeAsync() => HandleLicenseAsync(licenseChanged: false);

    private async Task HandleLicenseAsync(bool licenseChanged)
    {
        // Returns at once if a run is already pending, so a license change during startup or while
        // the wizard is open does not start a second, overlapping run.
        if (_disposed || _licenseStartup.IsPending) return;
        IsInitializing = true;
        try
        {
            // checkLicense is the inverse of licenseChanged: true at startup and false when the
            // run comes from LicenseChangedEvent.
            await _licenseStartup.RunAsync(checkLicense: !licenseChanged);
        }
        finally
        {
            // Reset in finally so that a throwing RunAsync cannot leave the menu and the test
            // commands disabled.
            IsInitializing = false;
        }
    }

    public async Task<bool> DeinitializeAsync(Window window)
    {
        // The confirmation appears only while jobs are active; returning false tells the caller to
        // keep the window open.
        if (_jobManager.HasActiveJobs)
        {
            bool result = await AlertDialog
                .Create("Exit Canopy", "There are active tasks. Do you want to exit?")
                .WithButtonWithReturnValue(AlertButtonStyle.Primary, "Exit", true)
                .WithButtonWithReturnValue(AlertButtonStyle.Secondary, "Cancel", false)
                .ShowDialog<bool>(window);
            if (!result)
            {
                return false;
            }
        }

        // Dispose runs first, so license changes are ignored and the startup is disposed before
        // the clip viewer and the business logic shut down. This order differs from
        // DeinitializeLicensedAsync, which runs the deinitialize command first.
        Dispose();
        await _clipViewerService.DeinitializeAsync();
        await _deinitializeCommandHandler.Handle(new DeinitializeCommand(), CancellationToken.None);
        return true;
    }
    
    private async Task InitializeRibbonAsync()
    {
        // The ribbon receives a factory and calls it to get the RibbonInfo that decides which
        // banner is shown.
        await RibbonViewModel.InitializeAsync(
            async () => await InitializeRibbonInfoAsync());
        
        RibbonViewModel.AnimationDistance = 50;
        RibbonViewModel.ButtonClicked += RibbonViewModel_ButtonClicked;
    }
    
    /// <summary>
    /// Trial and unlicensed banners open the purchase page in the default browser through shell
    /// execute. The update banner opens the update dialog, and the beta banner sends feedback. Any
    /// other state does nothing.
    /// </summary>
    private void RibbonViewModel_ButtonClicked(RibbonState ribbonState)
    {
        switch (ribbonState)
        {
            case RibbonState.TRIAL:
            case RibbonState.UNLICENSED:
            {
                var url = VanityRedirectHelper.Instance.BuyLicenseUrl("Trial-Ribbon-Clicked");
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                break;
            }
            case RibbonState.UPDATES:
                _updateController.OpenUpdateDialog(false);
                break;
            case RibbonState.BETA:
            {
                // Uses the application-level menu view model as a fallback if the injected one is
                // null.
                if (NativeMenuViewModel != null)
                {
                    NativeMenuViewModel.SendFeedbackCommand.Execute(null);
                }
                else
                {
                    var app = Application.Current as App;
                    app?.NativeMenuViewModel?.SendFeedbackCommand.Execute(null);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Cases are tested in priority order: trial with update, unregistered with update, trial,
    /// unregistered, update only, feedback banner, then empty. For example, a standalone trial with
    /// 5 days left and a newer version available returns Trial with 5 days and NumberOfUpdates 1;
    /// the later cases are never reached.
    /// </summary>
    private async Task<RibbonInfo> InitializeRibbonInfoAsync()
    {
        var availableVersions = await _updateController.GetAvailableVersionInformationAsync();
        // The property pattern is false when LicenseInformation is null, so a missing license
        // never counts as a trial.
        var productTrial = _licenseController.LicenseInformation is { IsStandalone: true, State: LicenseState.Trial };
        // Excludes trials, so a standalone trial never also counts as unregistered.
        var productUnregistered = !productTrial && _licenseController.BusinessLogicProductState.AppProductState == FenleNex.Win.SharedDependencies.LicenseController.AppProductState.UNREGISTERED;
        // Only the first available entry is compared. The comparison uses System.Version, so
        // components compare as numbers: 2.10.0 is newer than 2.9.0, although it sorts lower as a
        // string. A null or empty list makes the lifted comparison false.
        var hasUpdate = availableVersions?.Count > 0 && new Version(availableVersions[0].Version!) > new Version(Domain.Constants.AppInfo.VersionString);
        if (productTrial && hasUpdate)
        {
            return new RibbonInfo
            {
                Trial = true,
                NumberOfDaysLeftInTrial = _licenseController.LicenseInformation.TrialDaysLeft,
                NumberOfUpdates = 1
            };
        }
        
        if (productUnregistered && hasUpdate)
        {
            return new RibbonInfo
            {
                Licensed = false,
                UnlicensedText = Domain.Constants.AppInfo.PlatformString switch
                {
                    "Windows" => Localized.RibbonUnregisteredAndUpdateAvailableWindows,
                    _ => Localized.RibbonUnregisteredAndUpdateAvailable
                },
                NumberOfUpdates = 1
            };
        }

        if (productTrial)
        {
            return new RibbonInfo
            {
                Trial = true,
                NumberOfDaysLeftInTrial = _licenseController.LicenseInformation.TrialDaysLeft
            };
        }
        
        // An unregistered product shows the unlicensed banner, whose button opens the purchase
        // page like the trial banner's.
        if (productUnregistered)
        {
            return new RibbonInfo
            {
                Licensed = false,
                UnlicensedText = Domain.Constants.AppInfo.PlatformString switch
                {
                    "Windows" => Localized.RibbonUnregisteredWindows,
                    _ => Localized.RibbonUnregistered
                }
            };
        }

        if (hasUpdate)
        {
            // Licensed with an update available: only the update count is set.
            return new RibbonInfo { NumberOfUpdates = 1 };
        }

        // The feedback banner appears only in the Canopy edition, with license information
        // present, and when nothing above applied. It is the ribbon's beta banner with the
        // feedback text in place of the version.
        if (Domain.Constants.AppInfo.Edition == Edition.Canopy &&
            _licenseController.LicenseInformation is not null)
        {
            return new RibbonInfo
            {
                RibbonReleaseType = RibbonReleaseType.BETA,
                BetaOverrideText = Domain.Constants.AppInfo.PlatformString switch
                {
                    "Windows" => Localized.RibbonFeedbackWindows,
                    _ => Localized.RibbonFeedback
                }
            };
        }

        // A release build that is licensed shows no banner.
        return new RibbonInfo();
    }
    
    /// <summary>
    /// Both test commands can execute only after initialization. The NotifyCanExecuteChangedFor
    /// attributes below make them re-query this whenever IsInitializing changes.
    /// </summary>
    private bool CanUseApplication => !IsInitializing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestExceptionCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestCrashCommand))]
    private bool _isInitializing = true;

    /// <summary>
    /// Source-generated hook that keeps the native menu's initializing state in step with this view
    /// model.
    /// </summary>
    partial void OnIsInitializingChanged(bool value)
    {
        _applicationMenu.IsInitializing = value;
    }

    [RelayCommand(CanExecute = nameof(CanUseApplication))]
    private void TestException()
    {
        // Reports an exception to the crash reporting service without throwing, so the application
        // keeps running.
        SentrySdk.CaptureException(new Exception("Test Exception"));
    }
    
    [RelayCommand(CanExecute = nameof(CanUseApplication))]
    private void TestCrash()
    {
        // Throws out of the command handler, so the exception is not caught here and reaches the
        // application's unhandled-exception path.
        throw new Exception("Test Exception");
    }

    /// <summary>
    /// Runs once the license allows use. Steps are ordered: crash upload, ribbon, initialize
    /// command, sidebar, jobs that need no storage, footer, first-launch prompt. Any exception
    /// shows an alert and shuts down, and window may be null when there is no classic desktop
    /// lifetime.
    /// </summary>
    private async Task InitializeLicensedAsync()
    {
        var desktopLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var window = desktopLifetime?.MainWindow;
        try
        {
            // Saved crash reports are sent on a pool thread so the UI thread stays responsive
            // while they upload.
            await Task.Run(() => SentryHelper.SendSavedCrashReports(AppInfo.CanopyCrashReportsFolderPath));
            SentryHelper.RemoveLoggingAttachments(AppInfo.AppDataFolder);

            await InitializeRibbonAsync();
            // The initialize command must complete before the sidebar and the storage-free jobs,
            // which are started after it.
            await _initializeCommandHandler.Handle(new InitializeCommand(), CancellationToken.None);
            await SidebarViewModel.InitializeAsync();
            await _addJobsNotRequiringStorageCommandHandler.Handle(new AddJobsNotRequiringStorageCommand(),
                CancellationToken.None);
            await FooterViewModel.InitializeAsync();
            await ShowFirstLaunchDialogAsync();
        }
        catch (AppMigrationException)
        {
            // Migration and database-version failures each get a dedicated message; every catch
            // branch ends by shutting the application down.
            await AlertDialog.Create(Localized.AppMigrationErrorAlertTitle,
                    string.Format(Localized.AppMigrationErrorAlertDescription, "support@vendor.example"))
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog(window);
            desktopLifetime?.Shutdown();
        }
        catch (IncompatibleDatabaseVersionException)
        {
            await AlertDialog.Create(Localized.IncompatibleDatabaseVersionAlertTitle,
                    Localized.IncompatibleDatabaseVersionAlertDescription)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog(window);
            desktopLifetime?.Shutdown();
        }
        catch (Exception ex)
        {
            // Only this general branch logs the exception before showing the generic startup
            // error.
            _logger.LogError(ex, "Error during initialization");

            await AlertDialog.Create(Localized.StartupErrorAlertTitle,
                    string.Format(Localized.StartupErrorAlertDescription, "support@vendor.example"))
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog(window);
            desktopLifetime?.Shutdown();
        }
    }
    
    /// <summary>
    /// The launched flag is saved before the model check. The download prompt is therefore offered
    /// only on the very first launch, even if it is dismissed, and it is skipped when all SigLip2
    /// files are already present.
    /// </summary>
    private async Task ShowFirstLaunchDialogAsync()
    {
        if (_settings.HasEverLaunched) return;
        
        _settings.SetHasEverLaunched(true);
        
        if (_sigLip2RequiredDownloadInfo.IsAllFilesAvailable) return;
        
        // Cleared before the modal opens, so the menu is enabled while the prompt is showing;
        // HandleLicenseAsync sets it false again in its finally.
        IsInitializing = false;
        var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        await _imageTextEmbeddingsModelDownloadAlertDialog.Create().ShowDialog<bool>(mainWindow);
    }

    /// <summary>
    /// Decides synchronously with a short-lived flow, disposed by using, whether the current
    /// license lets the application run without opening the wizard.
    /// </summary>
    private bool IsLicenseAllowed()
    {
        using var flow = CreateLicenseFlow();
        flow.Initialize();
        return flow.Outcome == LicenseWizardOutcome.Allow;
    }

    /// <summary>
    /// Each call builds a new flow over the shared license controller, so no wizard state carries
    /// over between calls.
    /// </summary>
    private LicenseInformationWizardViewModel CreateLicenseFlow() => new(
        _licenseController,
        CanopyLicenseWizard.CreatePolicy(),
        LicenseWizardDialog.Dispatch);

    private async Task<LicenseWizardOutcome> ShowLicenseWizardAsync()
    {
        // The wizard must be parented to the main window; without one this throws rather than
        // showing it unowned.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
                     ?? throw new InvalidOperationException("A main window is required for licensing.");
        var flow = CreateLicenseFlow();
        var view = new LicenseInformationWizard();
        // Set to false once the wizard closes. StillShowing combines it with an unset outcome and
        // an unchanged error, so recovery steps stop once the wizard is closed or has moved past
        // that error.
        var open = true;
        var presentation = CanopyLicenseWizard.CreatePresentation(
            flow,
            Icon,
            () => _licenseController.LicenseInformation.ProductKey,
            static url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
            new AsyncRelayCommand<LicenseWizardError>(async original =>
            {
                if (original is null) return;

                bool StillShowing() => open && flow.Outcome == null && flow.Error == original;
                // The recovery dialog opens only over the wizard's own window and only while the
                // error is still current.
                if (!StillShowing() || TopLevel.GetTopLevel(view) is not Window dialog) return;

                try
                {
                    var result = await CanopyLicenseRecovery.CreateDialog(
                            original,
                            _licenseController.LicenseInformation,
                            static url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
                            StillShowing)
                        .ShowDialog<TrialAlertResult>(dialog);
                    // Follow-up actions are posted to the UI thread. A retry repeats the original
                    // operation: activation reuses the key that failed, and a trial request starts
                    // the trial again. The other choice quits the flow.
                    CanopyLicenseRecovery.HandleConnectionResult(
                        result,
                        action => Dispatcher.UIThread.Post(action),
                        StillShowing,
                        () =>
                        {
                            if (original.Operation == LicenseWizardOperation.Activate)
                            {
                                flow.LicenseKey = original.ActivationKey;
                                flow.Activate.Execute(null);
                            }
                            else if (original.Operation == LicenseWizardOperation.Trial)
                            {
                                flow.Trial.Execute(null);
                            }
                        },
                        () => flow.Quit.Execute(null));
                }
                catch (Exception)
                {
                    // A failure to show recovery shuts the application down only if the wizard
                    // still shows the same error; otherwise it is dropped.
                    if (StillShowing())
                    {
                        _logger.LogError("Failed to display license recovery.");
                        Shutdown();
                    }
                }
            }));

        LicenseWizardOutcome outcome;
        try
        {
            // open is cleared in finally, so pending recovery callbacks stop even if ShowAsync
            // throws.
            outcome = await LicenseWizardDialog.ShowAsync(presentation, "Canopy", window, view);
        }
        finally
        {
            open = false;
        }

        // If the instance was disposed or the window hidden while the wizard was open, the result
        // is Cancel and trial confirmation is skipped.
        if (_disposed || !window.IsVisible)
        {
            return LicenseWizardOutcome.Cancel;
        }

        // The success dialog is passed as a delegate, so ConfirmTrialAsync decides from the
        // outcome, step and license state whether to show it.
        return await CanopyLicenseWizard.ConfirmTrialAsync(
            outcome,
            flow.CurrentStep,
            flow.LicenseState,
            () => TrialSuccessDialog.ShowAsync(10, "support@vendor.example", window));
    }

    /// <summary>
    /// The startup's deinitialize callback: business logic stops first, then the clip viewer,
    /// sidebar and footer.
    /// </summary>
    private async Task DeinitializeLicensedAsync()
    {
        await _deinitializeCommandHandler.Handle(new DeinitializeCommand(), CancellationToken.None);
        await _clipViewerService.DeinitializeAsync();
        await SidebarViewModel.DeinitializeAsync();
        await FooterViewModel.DeinitializeAsync();
    }

    public void Dispose()
    {
        // Idempotent; DeinitializeAsync and the owner may both call it.
        if (_disposed) return;

        _disposed = true;
        _licenseStartup.Dispose();
        _licenseController.LicenseChangedEvent -= LicenseController_LicenseChanged;
    }

    /// <summary>
    /// Does nothing when the application is not running under a classic desktop lifetime.
    /// </summary>
    private static void Shutdown() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    private void LicenseController_LicenseChanged(object? sender, EventArgs e)
        => LicenseWizardDialog.Dispatch(() => _ = HandleLicenseChangedAsync());

    private async Task HandleLicenseChangedAsync()
    {
        try
        {
            await HandleLicenseAsync(licenseChanged: true);
        }
        catch (Exception)
        {
            // The exception is not passed to the logger. Any failure while re-running the license
            // startup ends the application.
            _logger.LogError("Failed to handle a license change.");
            Shutdown();
        }
    }
}
