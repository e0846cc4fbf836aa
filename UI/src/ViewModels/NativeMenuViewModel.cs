/*
 * Serves the application's native menu: each command opens a window or dialog, launches an
 * external handler, or ends the app. The About, License and Settings commands go through the
 * dialog provider, which reuses an already open window of the same view-model type before creating
 * a new one. The documentation and feedback commands share a three-step chain: the Avalonia
 * launcher, then shell execute, then cmd start. Each failure is logged and the next step is tried.
 * While IsInitializing is true, every command except Exit reports that it cannot execute.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Constants;
using Localization;
using Microsoft.Extensions.Logging;
using Sentry;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UpdateController.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace UI.ViewModels
{
    public partial class NativeMenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Opens the update dialog in response to the CheckForUpdates command.
        /// </summary>
        private readonly IUpdateController _updateController;
        private readonly ILogger<NativeMenuViewModel> _logger;
        private readonly IDialogProvider _dialogProvider;
        /// <summary>
        /// Builds a SettingsViewModel that opens on the given tab index: License passes 1 and
        /// Settings passes 0.
        /// </summary>
        private readonly Func<int, SettingsViewModel> _settingsViewModelFactory;

        /// <summary>
        /// The generated IsInitializing setter raises CanExecuteChanged for the nine listed
        /// commands, so menu items enable or disable as soon as it changes. Exit is not listed and
        /// has no CanExecute, so it stays available during initialization.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AboutCommand))]
        [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
        [NotifyCanExecuteChangedFor(nameof(LicenseCommand))]
        [NotifyCanExecuteChangedFor(nameof(SettingsCommand))]
        [NotifyCanExecuteChangedFor(nameof(OpenDocsCommand))]
        [NotifyCanExecuteChangedFor(nameof(SendFeedbackCommand))]
        [NotifyCanExecuteChangedFor(nameof(ShowLogsCommand))]
        [NotifyCanExecuteChangedFor(nameof(CaptureTestExceptionCommand))]
        [NotifyCanExecuteChangedFor(nameof(ThrowTestCrashCommand))]
        private bool _isInitializing;
        public NativeMenuViewModel(IUpdateController updateController, ILogger<NativeMenuViewModel> logger, IDialogProvider dialogProvider, Func<int, SettingsViewModel> settingsViewModelFactory)
        {
            _updateController = updateController;
            _logger = logger;
            _dialogProvider = dialogProvider;
            _settingsViewModelFactory = settingsViewModelFactory;
        }

        /// <summary>
        /// CanExecute predicate shared by all gated commands.
        /// </summary>
        private bool CanUseApplication => !IsInitializing;

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void About()
        {
            // If an About window is already open it is only brought forward, so a second copy is
            // never created.
            if (_dialogProvider.ActivateExistingWindow<AboutViewModel>())
            {
                return;
            }

            // Passes the logger through args so the provider can hand it to the new About window.
            _dialogProvider.ShowWindow<AboutViewModel>(Localized.AboutWindowTitle, UIDefines.AppIcon64, null, args: [_logger]);
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void CheckForUpdates()
        {
            _updateController.OpenUpdateDialog(showNoUpdatesAlert: false);
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void License()
        {
            // Settings and License share one window type, so an open settings window is reused
            // instead of creating a second one.
            if (_dialogProvider.ActivateExistingWindow<SettingsViewModel>())
            {
                var existing = _dialogProvider.GetViewModelForExistingWindow<SettingsViewModel>();
                // The window was activated but its view model could not be fetched, so the tab
                // stays as it was.
                if (existing == null) return;
                // Switches the reused window to tab 1, matching the index a new window gets below.
                existing.SetTabIndex(1);
                return;
            }

            // A new window gets a factory-built view model already set to tab 1.
            _dialogProvider.ShowWindow<SettingsViewModel>(
                Localized.SettingsWindowTitle, UIDefines.AppIcon64, null,
                args: _settingsViewModelFactory(1));
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void Settings()
        {
            if (_dialogProvider.ActivateExistingWindow<SettingsViewModel>())
            {
                return;
            }

            // Unlike License, an open settings window keeps its current tab; only a new window
            // starts on tab 0.
            _dialogProvider.ShowWindow<SettingsViewModel>(
                Localized.SettingsWindowTitle, UIDefines.AppIcon64, null,
                args: _settingsViewModelFactory(0));
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private async Task OpenDocs()
        {
            var docsUrl = "https://vendor.example/app/canopy/docs";

            try
            {
                // The launcher is reachable only through the main window of a classic desktop
                // lifetime. Without one, the method logs and falls through to Process.Start.
                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow?.Launcher is { } launcher)
                {
                    await launcher.LaunchUriAsync(new Uri(docsUrl));
                    return;
                }

                // Reached only when no launcher exists; exceptions thrown by LaunchUriAsync go to
                // the catch below instead.
                _logger.LogWarning("Avalonia Launcher not available, falling back to Process.Start");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open documentation URL using Avalonia Launcher, falling back to Process.Start. URL: {Url}", docsUrl);
            }

            try
            {
                // Shell execute lets the operating system pick the default handler for the URL.
                Process.Start(new ProcessStartInfo
                {
                    FileName = docsUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Primary Process.Start method failed, trying platform-specific fallback. URL: {Url}", docsUrl);

                try
                {
                    // Last resort through the command interpreter's start. A failure here is
                    // logged as an error and nothing is thrown to the caller.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd",
                        Arguments = $"/c start {docsUrl}",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                }
                catch (Exception platformEx)
                {
                    _logger.LogError(platformEx, "All methods failed to open documentation URL: {Url}", docsUrl);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private async Task SendFeedback()
        {
            var supportEmail = "canopy@vendor.example";
            var version = AppInfo.ApplicationVersion;
            // Appends the version's revision in parentheses after the friendly version text.
            var fullVersionString = $"{version.ToFriendlyString(false)} ({version.Revision})";
            // The subject and body are escaped separately so spaces and line breaks survive inside
            // the mailto query. For example, a space becomes %20 and a CRLF becomes %0D%0A.
            var subject = Uri.EscapeDataString($"Canopy {fullVersionString} feedback");

            var body = new StringBuilder();
            body.AppendLine("Hi Canopy team!");
            body.AppendLine();
            body.AppendLine("Please describe your feedback or issue here:");
            body.AppendLine();
            body.AppendLine();
            body.AppendLine("--- System Information ---");
            // Appends the diagnostic block built by GetSystemInfo, which never throws and returns
            // an error line instead.
            body.AppendLine(GetSystemInfo());

            var encodedBody = Uri.EscapeDataString(body.ToString());
            // Only the subject and body values are escaped; the literal ? and & stay as query
            // separators.
            var mailtoUrl = $"mailto:{supportEmail}?subject={subject}&body={encodedBody}";

            try
            {
                // Same fallback chain as OpenDocs, applied to the mailto URL.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                    desktop.MainWindow?.Launcher is { } launcher)
                {
                    await launcher.LaunchUriAsync(new Uri(mailtoUrl));
                    return;
                }

                _logger.LogWarning("Avalonia Launcher not available, falling back to Process.Start");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open mail client using Avalonia Launcher, falling back to Process.Start. URL: {Url}", mailtoUrl);
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = mailtoUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Primary Process.Start method failed, trying platform-specific fallback. URL: {Url}", mailtoUrl);

                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd",
                        Arguments = $"/c start \"\" \"{mailtoUrl}\"",
                        UseShellExecute = true,
                        CreateNoWindow = true
                    });
                }
                catch (Exception platformEx)
                {
                    _logger.LogError(platformEx, "All methods failed to open mail client with feedback URL: {Url}", mailtoUrl);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void ShowLogs()
        {
            try
            {
                // Opens the app data folder in the shell's file browser; any failure is only
                // logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = AppInfo.AppDataFolder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open the logs folder: {Path}", AppInfo.AppDataFolder);
            }
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void CaptureTestException()
        {
            // Reports an exception to Sentry without throwing, so the app keeps running.
            SentrySdk.CaptureException(new Exception("Canopy Sentry test exception"));
        }

        [RelayCommand(CanExecute = nameof(CanUseApplication))]
        private void ThrowTestCrash()
        {
            // No catch is present, so the exception leaves the command handler and reaches
            // whatever invoked it.
            throw new Exception("Canopy test crash");
        }

        [RelayCommand]
        private void Exit()
        {
            // Shutdown is requested only under a classic desktop lifetime; under any other
            // lifetime the command does nothing.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime classicDesktop)
            {
                classicDesktop.Shutdown();
            }
        }

        private string GetSystemInfo()
        {
            // All lines collected before an exception are kept, and the error message is appended
            // after them.
            var info = new StringBuilder();
            try
            {
                var os = Environment.OSVersion;
                var friendlyOSName = GetFriendlyOSName(os);

                info.AppendLine($"OS: {friendlyOSName}");
                info.AppendLine($"OS Version: {os}");
                info.AppendLine($"Architecture: {RuntimeInformation.OSArchitecture}");
                info.AppendLine($"Framework: {RuntimeInformation.FrameworkDescription}");
                info.AppendLine($"Machine Name: {Environment.MachineName}");
                info.AppendLine($"User Name: {Environment.UserName}");
                info.AppendLine($"Processor Count: {Environment.ProcessorCount}");

                // Integer division turns bytes into whole megabytes, truncating: 157,286,400 bytes
                // gives 150 MB.
                var workingSet = Environment.WorkingSet / 1024 / 1024;
                info.AppendLine($"Working Set: {workingSet} MB");

                // Written as a fixed value, not read from the runtime.
                info.AppendLine($"Platform: Windows");
                info.AppendLine($".NET Version: {Environment.Version}");
                info.AppendLine($"Current Directory: {Environment.CurrentDirectory}");
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the feedback body stays readable.
                info.AppendLine($"Error gathering system info: {ex.Message}");
            }

            return info.ToString();
        }

        private string GetFriendlyOSName(OperatingSystem osVersion)
        {
            try
            {
                // Only Win32NT platforms get a friendly name; any other platform gets the raw
                // OperatingSystem text.
                if (osVersion.Platform == PlatformID.Win32NT)
                {
                    var version = osVersion.Version;

                    // Windows 11 still reports major version 10, so build 22000 is the dividing
                    // line. For example, 10.0.22631 gives "Windows 11 (Build 22631)" and
                    // 10.0.19045 gives "Windows 10 (Build 19045)".
                    if (version.Major == 10 && version.Build >= 22000)
                    {
                        return $"Windows 11 (Build {version.Build})";
                    }
                    else if (version.Major == 10)
                    {
                        return $"Windows 10 (Build {version.Build})";
                    }
                    else
                    {
                        // Older versions are shown numerically; for example, 6.1.7601 gives
                        // "Windows 6.1 (Build 7601)".
                        return $"Windows {version.Major}.{version.Minor} (Build {version.Build})";
                    }
                }

                return osVersion.ToString();
            }
            catch
            {
                // Any exception while reading version parts falls back to the raw text, so the
                // caller always receives a string.
                return osVersion.ToString();
            }
        }
    }
}
