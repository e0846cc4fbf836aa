/*
 * Wraps the shared license pane in a view model for the settings window. The pane gets the app's
 * texts and icon plus commands that open the buy, add-activations and extend pages through the
 * shell. When the pane raises Deactivated, the settings window is closed unless this object is
 * already disposed. Dispose detaches that handler and disposes the pane.
 */
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Localization;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.Utilities.Http;
using UI.Helpers;
using LicensePaneViewModel = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseSettings.LicenseSettingsViewModel;

namespace UI.ViewModels;

public class LicenseSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly IDialogProvider _dialogProvider;
    private bool _disposed;

    public LicensePaneViewModel LicensePane { get; }

    public LicenseSettingsViewModel(LicenseController licenseController, IDialogProvider dialogProvider)
    {
        _dialogProvider = dialogProvider;
        // The product key is read inside each command, so a click uses the license information
        // current at that moment.
        LicensePane = new(
            licenseController,
            dialogProvider,
            "Canopy",
            UIDefines.AppIcon96,
            () => dialogProvider.GetWindow<SettingsViewModel>())
        {
            UnlicensedDescription = Localized.LicenseFullPotentialMessage,
            PlatformDescription = Localized.LicenseSettingsPlatform,
            BuyLicenseCommand = new RelayCommand(() =>
                OpenUrl(VanityRedirectHelper.Instance.BuyLicenseUrl("Buy-License-License-Pane-Clicked"))),
            AddActivationsCommand = new RelayCommand(() =>
                OpenUrl(VanityRedirectHelper.Instance.AddActivationsUrl(
                    licenseController.LicenseInformation.ProductKey, "Add-Activations-License-Pane-Clicked"))),
            ExtendLicenseCommand = new RelayCommand(() =>
                OpenUrl(VanityRedirectHelper.Instance.ExtendUrl(
                    licenseController.LicenseInformation.ProductKey, "Extend-License-License-Pane-Clicked"))),
        };
        LicensePane.Deactivated += OnDeactivated;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler instead of
    /// trying to run it as a program.
    /// </summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (!_disposed)
        {
            _dialogProvider.GetWindow<SettingsViewModel>()?.Close();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            // The flag is set first, so OnDeactivated does nothing once disposal has begun and
            // later Dispose calls return at once.
            _disposed = true;
            LicensePane.Deactivated -= OnDeactivated;
            LicensePane.Dispose();
        }
    }
}
