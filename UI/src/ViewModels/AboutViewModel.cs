using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Domain.Constants;
using Localization;
using Microsoft.Extensions.Logging;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UI.Helpers;


namespace UI.ViewModels;


public partial class AboutViewModel : ViewModelBase
{
    private readonly ILogger<NativeMenuViewModel> _logger;
    private readonly IDialogProvider _dialogProvider;


    [ObservableProperty]
    private string _applicationName = "Canopy";


    [ObservableProperty]
    private string _applicationVersion;


    [ObservableProperty]
    private string _copyright;


    [ObservableProperty]
    private string _description;


    [ObservableProperty]
    private Bitmap _icon;


    public AboutViewModel(
        ILogger<NativeMenuViewModel> logger,
        IDialogProvider dialogProvider)
    {
        _logger = logger;
        _dialogProvider = dialogProvider;
        Icon = UIDefines.AppIcon128;

        var version = AppInfo.ApplicationVersion;
        // Alpha and beta map to localized postfixes; any other release type adds nothing to the
        // version text.
        var releaseType = AppInfo.AppReleaseType switch
        {
            ReleaseTypeEnum.ALPHA => Localized.AboutWindowReleaseTypePostfixAlpha,
            ReleaseTypeEnum.BETA => Localized.AboutWindowReleaseTypePostfixBeta,
            _ => string.Empty
        };

        // Placeholders are filled in this order: friendly version, release postfix, revision
        // number.
        ApplicationVersion = string.Format(
            Localized.AboutWindowVersionString,
            version.ToFriendlyString(false),
            releaseType,
            version.Revision
        );

        // The year comes from the local clock once, when the view model is created.
        Copyright = string.Format(Localized.AboutWindowCopyright, DateTime.Now.Year);
        Description = Localized.AboutWindowDescription;
    }


    [RelayCommand]
    private Task VisitSiteAsync()
    {
        return OpenUrlAsync(@"https://www.canopy-app.example/");
    }


    [RelayCommand]
    private async Task AcknowledgementsAsync()
    {
        // Unlike the displayed version, the link uses a Greek letter rather than the localized
        // postfix.
        var releaseType = AppInfo.AppReleaseType switch
        {
            ReleaseTypeEnum.ALPHA => @"α",
            ReleaseTypeEnum.BETA => @"β",
            _ => string.Empty
        };

        var version = AppInfo.ApplicationVersion.ToString(3) + releaseType;
        var helper = new AcknowledgementsUrlHelper(@"Canopy", version);
        var url = helper.AcknowledgementsUrl();

        await OpenUrlAsync(url);
    }


    /// <summary>
    /// Three stages, each only reached if the one before did not report success; exceptions are
    /// logged, not rethrown.
    /// </summary>
    private async Task OpenUrlAsync(string url)
    {
        try
        {
            // The launcher is only used with a classic desktop lifetime and an existing main
            // window; otherwise the code goes straight to Process.Start.
            if (Avalonia.Application.Current?.ApplicationLifetime is
                IClassicDesktopStyleApplicationLifetime desktop &&
                desktop.MainWindow?.Launcher is not null)
            {
                // An invalid string makes new Uri throw, which the catch below turns into a
                // warning before falling through.
                bool success = await desktop.MainWindow.Launcher.LaunchUriAsync(new Uri(url));
                // A false result is not an exception, so it is logged here and the code continues
                // to Process.Start.
                if (success)
                    return;

                _logger.LogWarning(
                    "Avalonia Launcher could not open URL, falling back to Process.Start. URL: {Url}",
                    url);
            }
            else
            {
                _logger.LogWarning(
                    "Avalonia Launcher not available, falling back to Process.Start");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to open URL using Avalonia Launcher, falling back to Process.Start. URL: {Url}",
                url);
        }


        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Primary Process.Start method failed, trying platform-specific fallback. URL: {Url}",
                url);

            try
            {
                // The empty quoted argument fills start's window-title slot, so the quoted URL is
                // not taken as the title. Quotes in the URL become %22 so they cannot close the
                // quoted argument early.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = $"/c start \"\" \"{url?.Replace("\"", "%22")}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
            catch (Exception fallbackEx)
            {
                // Logged as an error only when every stage has failed.
                _logger.LogError(
                    fallbackEx,
                    "All methods failed to open URL: {Url}",
                    url);
            }
        }
    }
}
