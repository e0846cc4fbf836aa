using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense;

/// <summary>
/// Activation dialog: sends the entered key to the license controller and shows its error when the
/// key is refused. The view keeps the window open while an activation runs.
/// </summary>
public partial class ActivateLicenseViewModel : ObservableObject
{
    private readonly LicenseController.License.LicenseController _licenseController;
    private Window? _window;

    public Bitmap? Logo { get; }

    public string AdditionalText { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _inputData = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private bool _isBusy;

    public bool Activated { get; private set; }

    public ActivateLicenseViewModel(LicenseController.License.LicenseController licenseController, string applicationName, Bitmap? icon)
    {
        _licenseController = licenseController;
        Logo = icon;
        AdditionalText = string.Format(Localized.ActivateLicenseDescription, applicationName);
    }

    public static Task ShowAsync(
        LicenseController.License.LicenseController licenseController,
        IDialogProvider dialogProvider,
        string applicationName,
        Bitmap? icon,
        Window owner) =>
        dialogProvider.ShowDialog<ActivateLicenseViewModel>(
            Localized.ActivateLicenseAlertTitle, icon, owner, new ActivateLicenseViewModel(licenseController, applicationName, icon));

    public void AttachWindow(Window window) => _window = window;

    public void DetachWindow() => _window = null;

    private bool CanActivate => !IsBusy && !string.IsNullOrWhiteSpace(InputData);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        IsBusy = true;
        try
        {
            Activated = await _licenseController.ActivateLicense(InputData.Trim());
        }
        catch (Exception)
        {
            Activated = false;
        }
        finally
        {
            IsBusy = false;
        }

        if (Activated)
        {
            _window?.Close();
            return;
        }

        var description = _licenseController.LicenseInformation.ErrorDescription;
        if (_window != null)
        {
            await AlertDialog.AlertDialog.Create(
                    Localized.ActivateLicenseAlertError,
                    string.IsNullOrWhiteSpace(description) ? Localized.LicenseOperationFailed : description)
                .WithPrimaryButton(Localized.ButtonOk)
                .ShowDialog(_window);
        }
    }

    [RelayCommand]
    private void Close() => _window?.Close();
}
