/*
 * Wires up the app's shared services and startup configuration. It registers singletons for the
 * license controller, a log4net logger provider, the Sentry helper and a registry-backed settings
 * provider. It also configures log files and filter rules, the native menu, ONNX Runtime logging
 * and the Sentry crash-report dialog. Settings are the common thread: InitializeSettingsProvider
 * declares keys such as "LicenseType" and "DebugLoggingEnabled" with defaults, and
 * InitializeLicenseController and DetermineLogLevel later read them. DetermineLogLevel stores the
 * debug flag in a static field that the log4net configuration callback reads when the provider
 * invokes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Domain.Constants;
using Localization;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ML.OnnxRuntime;
using Resources;
using Sentry;
using FenleNex.Win.SharedDependencies.LicenseController.Exceptions;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.Utilities.SentryHelper;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.Sentry.ViewModels;
using FenleNex.Win.SharedDependencies.Utilities.Logging;
using FenleNex.Win.SharedDependencies.Utilities.Mediator;
using FenleNex.Win.SharedDependencies.Utilities.Settings;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.SharedResource;
using UI.Helpers;
using UI.ViewModels;
using Microsoft.Extensions.Hosting;
using FenleNex.Win.SharedDependencies.Utilities.Logging.Adapters;
using FenleNex.Win.SharedDependencies.UpdateController;
using ISettingsProvider = FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces.ISettingsProvider;

namespace UI.DependencyInjection;

public static class LicenseControllerExtensions
{
    /// <summary>
    /// Registers a single shared LicenseController. The factory runs on first resolution and wraps
    /// the container's ILogger in the logger type that LicenseController expects.
    /// </summary>
    public static IServiceCollection AddLicenseController(this IServiceCollection services)
    {
        services.AddSingleton(sp =>
        {
            var logger = AbstractLoggerFactory.Create<LicenseController>(sp.GetRequiredService<ILogger<LicenseController>>());
            return new LicenseController(logger);
        });
        return services;
    }

    /// <summary>
    /// Reads the stored activation mode and passes it to the license controller. It also passes the
    /// update controller's GetAllowedVersionInformation as a callback, together with the settings
    /// provider. Only NullReferenceException is handled here, so any other exception from GetValue
    /// or Initialize reaches the caller.
    /// </summary>
    public static void InitializeLicenseController(
        this ISettingsProvider settingsProvider,
        LicenseController 
            licenseController,
        IUpdateController updateController)
    {
        // Trial is the starting value, so if GetValue itself throws NullReferenceException, the
        // catch sees Trial and leaves the stored setting alone.
        var licenseMode = LicenseActivationMode.Trial;
        
        try
        {
            licenseMode = settingsProvider.GetValue<LicenseActivationMode>("LicenseType");
            

            // The reason we wrap LimeLM init with a catch for NullReferenceException is because the the 
            // LimeLM API isn't null-safe, and will cause a NullRefException if the initialization itself  
            // doesn't fail but the initialized status is somehow false, this catch allows us to give the
            // user a better error message than "error code 2" or whatever random code we give based on
            // the exceptions we wrap things in.
            licenseController.Initialize(
                licenseMode,
                Constants.LIMELM_GUID,
                "Canopy",
                updateController.GetAllowedVersionInformation, false, 0,0, settingsProvider
            );
        }
        catch (NullReferenceException)
        {
            // Trial and Academic are kept as stored. Any other mode is overwritten with Trial, so
            // the next call reads Trial instead of repeating the failing mode. The exception is
            // swallowed in both cases.
            if (licenseMode != LicenseActivationMode.Trial && licenseMode != LicenseActivationMode.Academic)
            {
                settingsProvider.SetValue<LicenseActivationMode>("LicenseType", LicenseActivationMode.Trial);
            }
        }
    }
}

public static class Log4NetExtensions
{
    /// <summary>
    /// Debug flag shared between DetermineLogLevel, which writes it, and the AddLog4Net callback,
    /// which reads it. It is false until DetermineLogLevel runs.
    /// </summary>
    private static bool _debugLoggingEnabled;
    
    /// <summary>
    /// The lambda reads _debugLoggingEnabled when the provider invokes it, not when the service is
    /// registered. A value set by DetermineLogLevel before that point is therefore used for the
    /// general log threshold.
    /// </summary>
    public static IServiceCollection AddLog4Net(this IServiceCollection services)
    {
        services.AddSingleton<ILoggerProvider>(_ =>
            new Log4NetProvider(
                hierarchy => ConfigureHierarchy(hierarchy, _debugLoggingEnabled)
            ));
        return services;
    }
    
    /// <summary>
    /// One layout is shared by both appenders, and both are attached to the root logger, so every
    /// logger writes to the general log and the session log. Each appender is activated before it
    /// is added, because log4net only applies its property values on ActivateOptions.
    /// </summary>
    public static void ConfigureHierarchy(Hierarchy hierarchy, bool debugLoggingEnabled)
    {

        var patternLayout = new PatternLayout
        {
            ConversionPattern =
                "%date %level %logger - %message%newline"
        };

        // Without ActivateOptions the ConversionPattern set above is not applied to the layout.
        patternLayout.ActivateOptions();

        var rollingFileAppender = CreateGeneralLogAppender(patternLayout, debugLoggingEnabled);
        rollingFileAppender.ActivateOptions();
        hierarchy.Root.AddAppender(rollingFileAppender);

        var sessionLogFileAppender = CreateSessionLogAppender(patternLayout);
        sessionLogFileAppender.ActivateOptions();
        hierarchy.Root.AddAppender(sessionLogFileAppender);
        
    }
    
    /// <summary>
    /// Builds the size-rolled general log at AppInfo.LogFilePath. Its threshold depends on the
    /// release type and the debug flag. MinimalLock opens the file only for each write, so the file
    /// is not held open between writes.
    /// </summary>
    public static RollingFileAppender CreateGeneralLogAppender(
        PatternLayout layout,
        bool debugLoggingEnabled)
    {
        // The Name "RollingFileAppender" is the key that UpdateGeneralLogThreshold uses to find
        // this appender again. Renaming it here without changing that lookup stops runtime
        // threshold changes from reaching this appender.
        return new RollingFileAppender
        {
            Name = "RollingFileAppender",
            Encoding = Encoding.UTF8,
            File = AppInfo.LogFilePath,
            // The lock model will be consistent across all instances of canopy,
            // which will prevent multiple instances of Canopy from trying to write
            // to the same file at the same time due to the way that we store our logs
            // in %LocalAppData%
            Layout = layout,
            Threshold = GetGeneralLogThreshold(debugLoggingEnabled),
            // This will give us up to 10MB of logs, 5MB of logs in the current log file
            // and 5MB of logs in the rolled over file.
            MaxSizeRollBackups = 1,
            MaximumFileSize = "5MB",
            RollingStyle = RollingFileAppender.RollingMode.Size, // This tells the log appender to roll the log files 
            // when they're based on their size rather than other factors.
            StaticLogFileName = true, // The current log file always keeps the same name,
            // rolled over files get a numeric suffix.
            LockingModel = new FileAppender.MinimalLock(),
        };
    }
    
    /// <summary>
    /// A PRODUCTION build with the flag off gives Info, so Debug entries are left out of the
    /// general file but still reach the session log. Any other release type, or the flag set to
    /// true, gives Debug.
    /// </summary>
    public static Level GetGeneralLogThreshold(bool debugLoggingEnabled) => AppInfo.AppReleaseType != ReleaseTypeEnum.PRODUCTION || debugLoggingEnabled ? Level.Debug : Level.Info;

    /// <summary>
    /// Session log at AppInfo.SessionLogFilePath that always accepts Debug and above.
    /// RollingMode.Once rolls the file when the appender is activated, so each run starts a fresh
    /// file, and up to 10 earlier files are kept as numbered backups.
    /// </summary>
    public static RollingFileAppender CreateSessionLogAppender(
        PatternLayout layout)
    {
        return new RollingFileAppender
        {
            Name = "SessionLogFileAppender",
            Encoding = Encoding.UTF8,
            File = AppInfo.SessionLogFilePath,
            // The lock model will be consistent across all instances of canopy,
            // which will prevent multiple instances of Canopy from trying to write
            // to the same file at the same time due to the way that we store our logs
            // in %LocalAppData%
            Layout = layout,
            Threshold = Level.Debug,
            RollingStyle = RollingFileAppender.RollingMode.Once,
            MaxSizeRollBackups = 10,
            StaticLogFileName = true,
            LockingModel = new FileAppender.MinimalLock(),
        };
    }
    
    /// <summary>
    /// Changes the general log threshold on an appender that already exists, without rebuilding the
    /// hierarchy. If the default repository is not a Hierarchy, or holds no appender with that
    /// name, the call does nothing.
    /// </summary>
    public static void UpdateGeneralLogThreshold(bool debugLoggingEnabled)
    {
        if (LogManager.GetRepository() is Hierarchy hierarchy &&
               hierarchy.Root.GetAppender("RollingFileAppender") is AppenderSkeleton appender)
        {
            appender.Threshold = GetGeneralLogThreshold(debugLoggingEnabled);
        }
    }
    
    /// <summary>
    /// Reads "DebugLoggingEnabled", stores it for the log4net callback, applies it to any existing
    /// general appender, and then rebuilds the logging filter rules. MinLevel is always Debug, so
    /// the choice between Debug and Info for the general file is made only by the appender
    /// threshold.
    /// </summary>
    public static void DetermineLogLevel(
        this IOptionsMonitor<LoggerFilterOptions> logOptions,
        ISettingsProvider settingsProvider)
    {
        var logLevel = LogLevel.Debug;
        _debugLoggingEnabled = settingsProvider.GetValue<bool>("DebugLoggingEnabled");

        UpdateGeneralLogThreshold(_debugLoggingEnabled);
        
        // Clearing first keeps repeated calls from piling up duplicate rules on the same options
        // instance.
        logOptions.CurrentValue.Rules.Clear();
        logOptions.CurrentValue.MinLevel = logLevel;
        // HttpClient messages below Information are dropped. The rules that follow use
        // LogLevel.None, which silences those categories entirely. A null provider name makes each
        // rule apply to every provider.
        logOptions.CurrentValue.Rules.Add(new LoggerFilterRule(null, "System.Net.Http.HttpClient", LogLevel.Information, null));
        logOptions.CurrentValue.Rules.Add(new LoggerFilterRule(null, "FenleNex.Win.SharedDependencies.HermesController.HermesController", LogLevel.None, null));
        logOptions.CurrentValue.Rules.Add(new LoggerFilterRule(null,
            "FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop.JSRuntime", LogLevel.None, null));
        logOptions.CurrentValue.Rules.Add(new LoggerFilterRule(null,
            "FenleNex.Win.SharedDependencies.Utilities.SharedResource.SharedResource", LogLevel.None, null));
        logOptions.CurrentValue.Rules.Add(new LoggerFilterRule(null,
            "FenleNex.Win.SharedDependencies.Utilities.Mediator.NotificationProcessor", LogLevel.None, null));
    }
}

public static class NativeMenuExtensions
{
    /// <summary>
    /// Does nothing when no view model is given. Otherwise it builds the top-level items plus a
    /// Help submenu and binds each item with a Command to the matching view-model command.
    /// </summary>
    public static void InitializeNativeMenu(AvaloniaObject avaloniaObject, NativeMenuViewModel nativeMenuViewModel)
    {
        if (nativeMenuViewModel == null)
        {
            return;
        }

        var customMenu = new NativeMenu();
        customMenu.Add(new NativeMenuItem(Localized.NativeMenuAbout) { Command = nativeMenuViewModel.AboutCommand });
        customMenu.Add(new NativeMenuItem(Localized.NativeMenuUpdates) { Command = nativeMenuViewModel.CheckForUpdatesCommand});
        customMenu.Add(new NativeMenuItem(Localized.NativeMenuLicense));
        customMenu.Add(new NativeMenuItem(Localized.NativeMenuSettings){ Command = nativeMenuViewModel.SettingsCommand});
        
        // Add a help menu item
        var helpMenu = new NativeMenu();
        helpMenu.Add(new NativeMenuItem(Localized.NativeMenuDocs) { Command = nativeMenuViewModel.OpenDocsCommand });
        helpMenu.Add(new NativeMenuItem(Localized.NativeMenuFeedback) { Command = nativeMenuViewModel.SendFeedbackCommand});
        customMenu.Add(new NativeMenuItem(Localized.NativeMenuHelp) { Menu = helpMenu });
        
        // Replaces any menu already attached to the given object.
        NativeMenu.SetMenu(avaloniaObject, customMenu);
    }
}

public static class OnnxRuntimeLoggingExtensions
{
    /// <summary>
    /// The delegate is kept in a static field so it stays reachable while native ONNX Runtime code
    /// can still call it. A second call replaces it.
    /// </summary>
    private static DOrtLoggingFunction? _ortLoggingFunction;
    public static void InitializeOnnxRuntimeLogging(this Microsoft.Extensions.Logging.ILogger logger, LoggerFilterOptions loggerFilterOptions)
    {
        // Maps ONNX Runtime severities to Microsoft logging levels. ORT INFO is lowered to Debug,
        // and any unlisted severity also becomes Debug.
        _ortLoggingFunction =  (_, severity, category, _, codeLocation, message) =>
        {
            var level = severity switch
            {
                OrtLoggingLevel.ORT_LOGGING_LEVEL_VERBOSE => LogLevel.Trace,
                OrtLoggingLevel.ORT_LOGGING_LEVEL_INFO => LogLevel.Debug,
                OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING => LogLevel.Warning,
                OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR => LogLevel.Error,
                OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL => LogLevel.Critical,
                _ => LogLevel.Debug
            };

            logger.Log(level, "[ORT] [{Category}] {Location} {Message}", category, codeLocation, message);
        };

        // Reverse mapping from the filter's MinLevel. With the Debug minimum that
        // DetermineLogLevel sets, ORT gets INFO, so ORT verbose messages are never produced.
        // LogLevel.Information has no arm and falls to WARNING, so ORT info messages are dropped
        // at that level.
        var ortLogLevel = loggerFilterOptions.MinLevel switch
        {
            LogLevel.Trace => OrtLoggingLevel.ORT_LOGGING_LEVEL_VERBOSE,
            LogLevel.Debug => OrtLoggingLevel.ORT_LOGGING_LEVEL_INFO,
            LogLevel.Warning => OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
            LogLevel.Error => OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
            LogLevel.Critical or LogLevel.None => OrtLoggingLevel.ORT_LOGGING_LEVEL_FATAL,
            _ => OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING
        };

        // logId and the callback tag the ORT environment's messages. Every message is forwarded
        // through the logger with an "[ORT]" prefix plus its category and code location.
        var options = new EnvironmentCreationOptions
        {
            logId = "Canopy",
            logLevel = ortLogLevel,
            loggingFunction = _ortLoggingFunction
        };

        // The options are passed by reference because EnvironmentCreationOptions is a struct.
        OrtEnv.CreateInstanceWithOptions(ref options);
    }
}

public static class SentryExtensions
{
    /// <summary>
    /// Registers one SentryHelper whose logger is wrapped from the container's ILogger in the same
    /// way as the license controller.
    /// </summary>
    public static IServiceCollection AddSentry(this IServiceCollection services)
    {
        services.AddSingleton<SentryHelper>(sp =>
        {
            var logger = AbstractLoggerFactory.Create<SentryHelper>(sp.GetRequiredService<ILogger<SentryHelper>>());
            return new SentryHelper(logger);
        });
        return services;
    }

    /// <summary>
    /// Collects the license email, the crash-report folder and the release type when the running
    /// App has services. Otherwise all three stay null. It then hands the event to
    /// SentryHelper.ShowDialog, together with the feedback dialog, the UI-thread dispatcher and the
    /// restart callbacks, and returns whatever that call returns.
    /// </summary>
    public static SentryEvent ShowSentryCrashDialog(this SentryEvent sentryEvent)
    {
        // Runs the given function on the UI thread through Invoke and blocks the caller until its
        // result is available.
        Func<Func<List<string>>, List<string>> uiThreadDispatcher = func =>
            Dispatcher.UIThread.Invoke(func);

        string? storedSentryCanopyLogsPath = null;
        string? accountEmailAddress = null;
        string? alphaOrBeta = null;
        if (Application.Current is App { Services: not null } app)
        {
            accountEmailAddress = app.Services.GetService<LicenseController>()?.LicenseInformation.Email;
            storedSentryCanopyLogsPath = AppInfo.CanopyCrashReportsFolderPath;
            alphaOrBeta = AppInfo.AppReleaseType.ToString();
        }

        return SentryHelper.ShowDialog<SentryCanopyAttachment>(sentryEvent, 
            ShowSentryFeedbackDialog, uiThreadDispatcher, storedSentryCanopyLogsPath, 
            RestartApp, accountEmailAddress, alphaOrBeta);
    }

    /// <summary>
    /// Shows the Sentry feedback dialog and returns its result synchronously. When called off the
    /// UI thread, it re-runs itself there through a blocking Invoke. It returns null when there is
    /// no App or its services are null.
    /// </summary>
    private static List<string>? ShowSentryFeedbackDialog(bool storedSentryEvent)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.Invoke(() => ShowSentryFeedbackDialog(storedSentryEvent));
        }
        
        List<string>? result;
        if (Application.Current is App { Services: not null } app)
        {
            Window? window = null;
            // Only a classic desktop lifetime provides a main window to own the dialog; otherwise
            // window stays null.
            if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                window = desktop.MainWindow;
            }
            
            var dialogProvider = app.Services.GetService<IDialogProvider>();
            var licenseController = app.Services.GetService<LicenseController>();
            var userEmail = licenseController?.LicenseInformation?.Email;
            
            using var cts = new CancellationTokenSource();
            List<string>? tempResult = null;
            Exception? tempException = null;
            
            // The continuation is scheduled on the current synchronization context. That is the UI
            // thread's, because of the check at the top of this method. A faulted dialog task
            // stores its base exception and leaves tempResult null.
            _ = dialogProvider!.ShowDialog<SentryViewModel, List<string>?> (
                    null, UIDefines.AppIcon64, window, UIDefines.AppIcon64, "Canopy", userEmail, storedSentryEvent, false)
                .ContinueWith(t =>
                {
                    try
                    {
                        if (t.IsFaulted && t.Exception != null)
                        {
                            tempException = t.Exception.GetBaseException();
                        }
                        else
                        {
                            tempResult = t.Result;
                        }                        
                    }
                    finally
                    {
                        // Cancelling in finally ends the nested loop even if reading t.Result
                        // throws. Without it, MainLoop below would never return.
                        cts.Cancel(); // Stops the UI thread loop when dialog closes
                    }                    
                }, TaskScheduler.FromCurrentSynchronizationContext());
            
            // Pumps UI messages until the dialog's continuation cancels the token. This keeps the
            // UI responsive while the method waits to return the dialog result synchronously.
            Dispatcher.UIThread.MainLoop(cts.Token);

            result = tempResult;
        }
        else
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// Starts another instance of the current executable with no arguments. The current process
    /// keeps running.
    /// </summary>
    public static void RestartApp()
    {
        var process = new Process
        {
            StartInfo = { FileName = Environment.ProcessPath! }
        };
        process.Start();
    }
}

public static class SettingsProviderExtensions
{
    /// <summary>
    /// Registers RegistrySettings as the single ISettingsProvider.
    /// </summary>
    public static IServiceCollection AddSettingsProvider(this IServiceCollection services)
    {
        services.AddSingleton<ISettingsProvider>(sp =>
        {
            AbstractLoggerFactory.Create<ISettingsProvider>(sp.GetRequiredService<ILogger<ISettingsProvider>>());
            return new RegistrySettings();
        });
        return services;
    }

    /// <summary>
    /// Initializes the provider under "Canopy" and then declares each supported key with its
    /// default. "LicenseType" defaults to Trial and "DebugLoggingEnabled" to false;
    /// InitializeLicenseController and DetermineLogLevel read these keys. Several keys are declared
    /// with a null default.
    /// </summary>
    public static void InitializeSettingsProvider(
        this ISettingsProvider settingsProvider)
    {
        settingsProvider.Initialize("Canopy");
        settingsProvider.AddSupportedSetting("BuildVersion", null);
        settingsProvider.AddSupportedSetting("AlternativeUpdateLocation", null);
        settingsProvider.AddSupportedSetting("BetaUpdatesEnabled", true);
        settingsProvider.AddSupportedSetting("LicenseType", LicenseActivationMode.Trial);
        settingsProvider.AddSupportedSetting("DebugLoggingEnabled", false);
        settingsProvider.AddSupportedSetting("OnnxLoggingEnabled", false);
        settingsProvider.AddSupportedSetting("AppStateHasEverLaunched", false);
        settingsProvider.AddSupportedSetting("AppStateHasAcceptedImageTextEmbeddingsModelDownload", false);
        settingsProvider.AddSupportedSetting("SuppressRemoveStorageConfirmation", false);
        settingsProvider.AddSupportedSetting("SuppressRemoveCollectionConfirmation", false);
        settingsProvider.AddSupportedSetting("SuppressHideClipConfirmation", false);
        settingsProvider.AddSupportedSetting("SuppressOfflineDragAlert", false);
        settingsProvider.AddSupportedSetting("HermesSDKEnabled", false);
        settingsProvider.AddSupportedSetting("HermesDebugLoggingEnabled", false);
        settingsProvider.AddSupportedSetting("HermesCliParsingTimeout", global::Settings.Settings.HERMES_CLI_PARSING_TIMEOUT_DEFAULT);
        settingsProvider.AddSupportedSetting("HermesCliProcessingTimeout", global::Settings.Settings.HERMES_CLI_PROCESSING_TIMEOUT_DEFAULT);
        settingsProvider.AddSupportedSetting("HermesMetadataJobConcurrency", global::Settings.Settings.HERMES_METADATA_JOB_CONCURRENCY_DEFAULT);
        settingsProvider.AddSupportedSetting("HermesGenerateThumbnailsJobConcurrency", global::Settings.Settings.HERMES_GENERATE_THUMBNAILS_JOB_CONCURRENCY_DEFAULT);
        settingsProvider.AddSupportedSetting("HermesGeneratePosterThumbnailJobConcurrency", global::Settings.Settings.HERMES_GENERATE_POSTER_THUMBNAIL_JOB_CONCURRENCY_DEFAULT);
        settingsProvider.AddSupportedSetting("HermesMaxConcurrentSdkInstances", null);
        settingsProvider.AddSupportedSetting("GeneralSettingsThumbnailOffset", global::Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_OFFSET_DEFAULT);
        settingsProvider.AddSupportedSetting("GeneralSettingsThumbnailSize", global::Settings.Settings.GENERAL_SETTINGS_THUMBNAIL_SIZE_DEFAULT);
        settingsProvider.AddSupportedSetting("GeneralSettingsThumbnailCountTable", null);
        settingsProvider.AddSupportedSetting("ExportPdfReportImagePath", null);
        settingsProvider.AddSupportedSetting("ExportPdfReportIsLightMode", false);
        settingsProvider.AddSupportedSetting("EditReadyIntegrationEnabled", false);
        settingsProvider.AddSupportedSetting("ImageTextEmbeddingsMinThreshold", null);
        settingsProvider.AddSupportedSetting("ImageTextEmbeddingsDynamicThresholdRatio", null);
        settingsProvider.AddSupportedSetting("ImageTextEmbeddingsSearchPoolingType", 1);
    }
}
