/*
 * Starts the desktop application. Main takes a single-instance lock, sets up Sentry error
 * reporting and then starts Avalonia. Avalonia's framework-initialization callback builds a
 * generic host with all service registrations, runs startup initialization against its provider
 * and opens the main window. Business-logic registration needs settings before the host exists, so
 * they are read once through a short-lived provider. Work that must wait until the host is
 * running, such as Hermes setup and version logging, is registered on the host's
 * ApplicationStarted token. On shutdown the app records a close metric, then stops the host with a
 * time limit and disposes it.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BusinessLogic.DependencyInjection;
using BusinessLogic.Interfaces;
using DataAccess.DependencyInjection;
using Domain;
using Constants = Domain.Constants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Sentry;
using Settings;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.IHermesLogLevel;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.Browser;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.JSInterop;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Settings.Interfaces;
using Settings.DependencyInjection;
using UI.DependencyInjection;
using UI.Helpers;
using UI.ViewModels;
using UI.Views;
using VectorStore.DependencyInjection;

namespace UI;

public class App : Application
{
    /// <summary>
    /// Computed once when the type is initialized; the null-forgiving operator assumes the
    /// executing assembly has a name.
    /// </summary>
    public static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name!;

    public IHost? Host { get; private set; }
    /// <summary>
    /// Null until the host is built in OnFrameworkInitializationCompleted; every service lookup in
    /// this class goes through it.
    /// </summary>
    public IServiceProvider? Services => Host?.Services;
    public NativeMenuViewModel? NativeMenuViewModel { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Blocks for at most two seconds so queued Sentry events can be sent before an unhandled
        // exception ends the process.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
        };

        // Host and window setup only happen under the classic desktop lifetime; under any other
        // lifetime no host is created and Host stays null.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime applicationLifetime)
        {
            Host = CreateHostBuilder().Build();

            // Set before any view is created so views can resolve their view models from the built
            // provider.
            ViewModelLocator.Services = Services!;

            // Runs before Host.Start so the ApplicationStarted callbacks registered during
            // initialization are in place when the host signals that it has started.
            InitializeServices();

            Host.Start();

            DataContext = this;
            if (Services == null)
                throw new InvalidOperationException($"{nameof(Services)} have not been initialized.");
            // Both the window and its view model come from the container, so their dependencies
            // are injected; with OnMainWindowClose, closing this window ends the application.
            applicationLifetime.MainWindow = Services.GetRequiredService<MainWindowView>();
            applicationLifetime.MainWindow.DataContext = Services.GetRequiredService<MainWindowViewModel>();
            applicationLifetime.ShutdownMode = ShutdownMode.OnMainWindowClose;
            applicationLifetime.ShutdownRequested += OnShutdownRequested;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // Returns early when the host was never built, as under a non-desktop lifetime.
        if (Host is null)
            return;

        // The close metric is recorded only when the current application has a service provider.
        if (Application.Current is App { Services: not null } app)
        {
            Services!.GetRequiredService<IPostHogService>().AppCloseMetric();
        }

        // Hosted services get up to five seconds to stop before the host is disposed.
        await Host.StopAsync(TimeSpan.FromSeconds(5));
        Host.Dispose();
    }

    /// <summary>
    /// Builds a throwaway provider with only logging and the settings provider, initializes it and
    /// wraps it in a Settings instance; the provider is disposed when the method returns, and the
    /// result is passed to AddBusinessLogic before the main container exists.
    /// </summary>
    private static ISettings CreateStartupSettings()
    {
        using var serviceProvider = new ServiceCollection()
            .AddLogging()
            .AddSettingsProvider()
            .BuildServiceProvider();

        var settingsProvider = serviceProvider.GetRequiredService<ISettingsProvider>();
        settingsProvider.InitializeSettingsProvider();

        return new Settings.Settings(settingsProvider);
    }

    private IHostBuilder CreateHostBuilder()
    {
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                // Order dependent, do not change the order of AddUIServices & AddSettingsProvider
                services.AddUIServices();
                services.AddLogging();
                services.AddLog4Net();
                services.AddSettings();
                services.AddDataAccess();
                services.AddVectorStore();
                // CreateStartupSettings runs while services are being configured, so
                // business-logic registration can depend on stored settings.
                services.AddBusinessLogic(CreateStartupSettings());
                services.AddSettingsProvider();
                services.AddUpdateController();
                services.AddLicenseController();
                services.AddHermesController();
                services.AddSentry();
                services.AddJSInterop();
            });
    }

    /// <summary>
    /// Resolves and initializes the core services in a fixed order. The settings provider comes
    /// first, because log level, Hermes, update and license setup all read from it. Cache cleanup,
    /// optional ONNX runtime logging, Hermes, dialogs, the update and license controllers and the
    /// native menu view model follow.
    /// </summary>
    private void InitializeServices()
    {
        if (Services == null)
            throw new InvalidOperationException($"{nameof(Services)} have not been initialized.");

        // Initialize necessary data
        var settingsProvider = Services.GetRequiredService<ISettingsProvider>();
        // The host's settings provider comes from a different container than the startup one, so
        // it is initialized again here before any value is read.
        settingsProvider.InitializeSettingsProvider();

        var loggerFilterOptions = Services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<LoggerFilterOptions>>();
        loggerFilterOptions.DetermineLogLevel(settingsProvider);

        var logger = Services.GetRequiredService<ILogger<App>>();
        // Logged once the host reports it has started, not during initialization.
        Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() =>
        {
            logger.LogInformation("Application version: {Version}", Assembly.GetExecutingAssembly().GetName().Version);
        });

        // Empties the Hermes cache folder on every startup, before Hermes is initialized.
        DirectoryHelper.ClearDirectory(Constants.Hermes.CacheFolderPath, logger);

        // ONNX runtime logging is set up only when this setting is true, using the filter options'
        // current value.
        var onnxLoggingEnabled = settingsProvider.GetValue<bool>("OnnxLoggingEnabled");
        if (onnxLoggingEnabled)
        {
            logger.InitializeOnnxRuntimeLogging(loggerFilterOptions.CurrentValue);
        }

        InitializeHermes(settingsProvider, logger);

        // Initializes dialogs like CustomDialogView
        var dialogProvider = Services.GetRequiredService<IDialogProvider>();
        // Must precede the update controller setup, which receives this dialog provider.
        dialogProvider.RegisterDialogs();

        var updateController = Services.GetRequiredService<IUpdateController>();
        var browserViewModelFactory = Services.GetRequiredService<NativeWebViewViewModelFactory>();
        settingsProvider.InitializeUpdateController(dialogProvider, updateController, 
            browserViewModelFactory, Settings.Settings.ReleaseNotesWebView2UserDataFolder);

        var licenseController = Services.GetRequiredService<LicenseController>();
        settingsProvider.InitializeLicenseController(licenseController, updateController);

        NativeMenuViewModel = Services.GetRequiredService<NativeMenuViewModel>();
    }

    /// <summary>
    /// Initializes either the Hermes SDK or the <see cref="HermesController"/>.
    /// </summary>
    private void InitializeHermes(ISettingsProvider settingsProvider, ILogger<App> logger)
    {
        // The HermesSDKEnabled setting picks the branch; both branches defer their work to the
        // ApplicationStarted token, so it runs once the host is running.
        if (settingsProvider.GetValue<bool>("HermesSDKEnabled"))
        {
            Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(() =>
            {
                var sdkPool = Services.GetRequiredService<ObjectPool<IHermesSDKController>>();
                // One SDK instance is borrowed only to log its version; the finally block returns
                // it even if GetVersion or the settings lookup throws, so the pool is not left one
                // instance short.
                var sdk = sdkPool.Get();
                try
                {
                    logger.LogDebug($"Initialized Hermes SDK {sdk.GetVersion()} on path '{Constants.Hermes.LibraryFilePath}'");
                    var settings = Services.GetRequiredService<ISettings>();
                    logger.LogDebug($"Hermes SDK concurrency: max {settings.HermesMaxConcurrentSdkInstances}, metadata {settings.HermesMetadataJobConcurrency}, poster {settings.HermesGeneratePosterThumbnailJobConcurrency}, thumbnails {settings.HermesGenerateThumbnailsJobConcurrency}");
                }
                finally
                {
                    sdkPool.Return(sdk);
                }
            });
        }
        else
        {
            // The async lambda is passed as an Action, so the callback returns at its first await
            // and the version query continues without the host waiting for it.
            Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(async () =>
            {
                var hermes = Services.GetRequiredService<HermesController>();
                // The controller receives the settings before its version is queried.
                hermes.InitializeHermesController(Services.GetRequiredService<ISettings>());

                try
                {
                    var version = await hermes.GetVersion();
                    logger.LogDebug($"Initialized Hermes CLI {version} on path '{Constants.Hermes.ExecutableFilePath}'");
                }
                catch (OperationCanceledException)
                {
                    // A cancelled version query is not treated as an error; it is logged at debug
                    // level with no version.
                    logger.LogDebug($"Initialized Hermes CLI with undefined version on path '{Constants.Hermes.ExecutableFilePath}'");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged as an error, and the concurrency line below is
                    // still written.
                    logger.LogError(ex, $"Failed to get Hermes CLI version on path '{Constants.Hermes.ExecutableFilePath}'");
                }

                var settings = Services.GetRequiredService<ISettings>();
                logger.LogDebug($"Hermes CLI concurrency: metadata {settings.HermesMetadataJobConcurrency}, poster {settings.HermesGeneratePosterThumbnailJobConcurrency}, thumbnails {settings.HermesGenerateThumbnailsJobConcurrency}");
            });
        }
    }


    [STAThread]
    public static void Main(string[] args)
    {
        // Returns null when another instance already holds the lock on the app data folder, and
        // Main then exits without starting the UI; the using keeps the lock until Main returns.
        using var singleInstanceLock = SingleInstanceLock.TryAcquire(Constants.AppInfo.AppDataFolder);
        if (singleInstanceLock is null)
        {
            return;
        }

        // Sentry is initialized before Avalonia starts so failures during startup can be reported;
        // disposing the returned handle at the end of Main shuts the SDK down.
        using var _ = SentrySdk.Init(options =>
        {
            // A Sentry Data Source Name (DSN) is required.
            // See https://docs.sentry.io/product/sentry-basics/dsn-explainer/
            // You can set it in the SENTRY_DSN environment variable, or you can set it in code here.
            options.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";

            options.StackTraceMode = StackTraceMode.Original;

            options.AutoSessionTracking = true;

            options.Release = FenleNex.Win.SharedDependencies.Utilities.Settings.ApplicationInfo.ApplicationVersion.ToString();

            // Each event passes through ShowSentryCrashDialog and whatever it returns is sent; a
            // null return drops the event.
            options.SetBeforeSend((e) =>
            {
                return e.ShowSentryCrashDialog();
            });
        });

        // Blocks until the desktop lifetime ends, which happens when the main window closes.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Registers the Inter fonts both as font manager options and as a font collection, and
        // sends Avalonia's own logging to trace output.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Fonts.InterFontCollection.CreateFontManagerOptions())
            .ConfigureFonts(fontManager =>
            {
                fontManager.AddFontCollection(new FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Fonts.InterFontCollection());
            })
            .LogToTrace();
    }


 }
