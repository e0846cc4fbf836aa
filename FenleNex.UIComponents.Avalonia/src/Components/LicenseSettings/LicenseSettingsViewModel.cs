using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.ActivateLicense;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseSettings;

/// <summary>Avalonia view model for the license status and action area.</summary>
public partial class LicenseSettingsViewModel : ObservableObject, IDisposable
{
	private readonly LicenseController.License.LicenseController _licenseController;
	private readonly IDialogProvider _dialogProvider;
	private readonly Func<Window?> _ownerResolver;
	private readonly string _applicationName;
	/// <summary>
	/// This flag is read from event callbacks and after awaits, so it is volatile to make a write
	/// from Dispose visible there.
	/// </summary>
	private volatile bool _disposed;

	/// <summary>Product icon shown above license details.</summary>
	public Bitmap? Icon { get; }

	/// <summary>Raised after the license has been deactivated successfully.</summary>
	public event EventHandler? Deactivated;

	/// <summary>Whether an active, non-trial license is installed.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeadingDescription))]
	[NotifyPropertyChangedFor(nameof(ShowUpdatesUntil))]
	private bool _isLicensed;

	/// <summary>Whether the user still uses a trial license.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(RegistrationDescription))]
	private bool _isTrial;

	/// <summary>Whether a license operation is running.</summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ActivateLicenseCommand))]
	[NotifyCanExecuteChangedFor(nameof(DeactivateLicenseCommand))]
	private bool _isBusy;

	/// <summary>Remaining trial text.</summary>
	[ObservableProperty]
	private string _trialInfoText = string.Empty;

	/// <summary>Product description shown for the active edition.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ProductDescription))]
	private string _licenseTypeDescription = string.Empty;

	/// <summary>E-mail address linked to the license.</summary>
	[ObservableProperty]
	private string _licenseEmail = string.Empty;

	/// <summary>Whether updates are available until a specific date.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowUpdatesUntil))]
	private bool _hasUpdatesUntil;

	/// <summary>Formatted date until which updates are available.</summary>
	[ObservableProperty]
	private string _updatesUntil = string.Empty;

	/// <summary>Whether the update period has expired.</summary>
	[ObservableProperty]
	private bool _areUpdatesExpired;

	/// <summary>Primary license status message.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeadingDescription))]
	private string _message = string.Empty;

	/// <summary>Platform description shown for the active license.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasPlatformDescription))]
	private string _platformDescription = string.Empty;

	/// <summary>Whether <see cref="PlatformDescription"/> has a value to display.</summary>
	public bool HasPlatformDescription => !string.IsNullOrWhiteSpace(PlatformDescription);

	/// <summary>Explanatory text for unlicensed users.</summary>
	[ObservableProperty]
	private string _unlicensedDescription;

	/// <summary>Command used to buy a license.</summary>
	[ObservableProperty]
	private ICommand? _buyLicenseCommand;

	/// <summary>Command for extending an existing license.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasLicenseActions))]
	private ICommand? _extendLicenseCommand;

	/// <summary>Command for adding activations.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasLicenseActions))]
	private ICommand? _addActivationsCommand;

	/// <summary>Command for upgrading to a higher edition.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasLicenseActions))]
	private ICommand? _upgradeToProCommand;

	/// <summary>
	/// Builds a view model around the application's license controller and dialog provider.
	/// </summary>
	public LicenseSettingsViewModel(
		LicenseController.License.LicenseController licenseController,
		IDialogProvider dialogProvider,
		string applicationName,
		Bitmap? icon,
		Func<Window?> ownerResolver
	)
	{
		ArgumentNullException.ThrowIfNull(licenseController);
		ArgumentNullException.ThrowIfNull(dialogProvider);
		ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);
		ArgumentNullException.ThrowIfNull(ownerResolver);

		_licenseController = licenseController;
		_dialogProvider = dialogProvider;
		_applicationName = applicationName;
		_ownerResolver = ownerResolver;
		Icon = icon;
		_unlicensedDescription = string.Format(Localized.LicenseFullPotentialMessage, applicationName);

		// The view model subscribes before the first refresh so no change is missed; Dispose
		// removes the handler again.
		_licenseController.LicenseChangedEvent += OnLicenseChanged;
		UpdateViewModel();
	}

	/// <summary>Product name displayed below the icon.</summary>
	public string ProductDescription =>
		string.IsNullOrWhiteSpace(LicenseTypeDescription) ? _applicationName : LicenseTypeDescription;

	/// <summary>Registration text shown beside the license icon.</summary>
	public string HeadingDescription => IsLicensed ? Message : Localized.LicenseSettingsLicensedMessage;

	/// <summary>Trial state shown beside the license icon.</summary>
	public string RegistrationDescription => IsTrial ? Localized.LicenseSettingsTrialMode : Localized.LicenseSettingsNotActivated;

	/// <summary>Whether the updates-until information should be displayed.</summary>
	public bool ShowUpdatesUntil => !IsLicensed || HasUpdatesUntil;

	/// <summary>Whether edition-specific detail commands are available.</summary>
	public bool HasLicenseActions => ExtendLicenseCommand is not null || AddActivationsCommand is not null || UpgradeToProCommand is not null;

	/// <summary>
	/// This is the CanExecute condition for both commands: they are disabled while an operation
	/// runs and after disposal.
	/// </summary>
	private bool CanManageLicense => !_disposed && !IsBusy;

	private void OnLicenseChanged(object? sender, EventArgs args)
	{
		if (_disposed)
			return;

		// The license event may be raised off the UI thread, and bound properties have to be
		// changed on it. A posted update can run after Dispose, which is why UpdateViewModel
		// checks _disposed itself.
		if (Dispatcher.UIThread.CheckAccess())
			UpdateViewModel();
		else
			Dispatcher.UIThread.Post(UpdateViewModel);
	}

	private void UpdateViewModel()
	{
		if (_disposed)
			return;

		LicenseInformation info = _licenseController.LicenseInformation;
		var licenseState = info.LicenseState;
		// TimeExpired also counts as trial, so an expired trial is never shown as licensed even
		// when LicenseActive is true.
		IsTrial = licenseState is LicenseState.Trial or LicenseState.TimeExpired;
		// This must follow the IsTrial assignment because it reads the value just set.
		IsLicensed = info.LicenseActive && !IsTrial;

		LicenseEmail = info.Email ?? string.Empty;
		LicenseTypeDescription = info.LicenseTypeDescription ?? string.Empty;
		HasUpdatesUntil = info.UpdatesUntil.HasValue;
		// Both sides are compared in UTC so the local offset cannot move the expiry.
		AreUpdatesExpired = info.UpdatesUntil.HasValue && info.UpdatesUntil.Value.ToUniversalTime() < DateTime.UtcNow;
		UpdatesUntil = info.UpdatesUntil?.ToLocalTime().ToString("dd MMMM yyyy") ?? string.Empty;
		Message = IsLicensed ? Localized.LicenseSettingsLicensedMessage : string.Format(Localized.LicenseSettingsUnlicensedMessage, _applicationName);
		// For example, 0 or -3 days shows the expired text, 1 shows the singular text, and 5 is
		// formatted into the plural text as 5.
		TrialInfoText = info.TrialDaysLeft switch
		{
			<= 0 => Localized.RibbonTrialExpired,
			1 => Localized.RibbonTrialOneDayLeft,
			var days => string.Format(Localized.RibbonTrialDaysLeft, days)
		};
	}

	[RelayCommand(CanExecute = nameof(CanManageLicense))]
	private async Task ActivateLicenseAsync()
	{
		Window? owner = _ownerResolver();
		// CanManageLicense is checked again because the command can be executed without a
		// CanExecute check. Without an owner window no dialog can be parented, so the command does
		// nothing.
		if (owner is null || !CanManageLicense)
			return;

		// IsBusy disables both commands for the whole dialog; the finally block restores them even
		// if the dialog throws.
		IsBusy = true;
		try
		{
			await ActivateLicenseViewModel.ShowAsync(
				_licenseController,
				_dialogProvider,
				_applicationName,
				Icon,
				owner
			);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanManageLicense))]
	private async Task DeactivateLicenseAsync()
	{
		Window? owner = _ownerResolver();
		if (owner is null || !CanManageLicense)
			return;

		// Setting IsBusy disables both commands, so no second activation or deactivation starts
		// while this one runs. The finally block clears it on every exit, including early returns.
		IsBusy = true;
		try
		{
			bool confirmed = await AlertDialog.Create(
					Localized.DeactivateLicenseAlertTitle,
					Localized.DeactivateLicenseAlertDescription
				)
				.WithButtonWithReturnValue(AlertButtonStyle.Primary, Localized.DeactivateLicenseAlertCancel, false)
				.WithButtonWithReturnValue(AlertButtonStyle.Secondary, Localized.DeactivateLicenseAlertDeactivate, true)
				.ShowDialog<bool>(owner);
			// The confirmation dialog can stay open while the view model is disposed, so disposal
			// is checked again before the license controller is called.
			if (!confirmed || _disposed)
				return;

			bool deactivated;
			try
			{
				deactivated = await _licenseController.DeactivateLicense(true, true);
			}
			catch (Exception)
			{
				// Any exception is turned into the generic failure message, and no dialog is shown
				// once the view model has been disposed.
				if (!_disposed)
					await ShowDeactivationErrorAsync(owner, Localized.LicenseOperationFailed);

				return;
			}

			// Disposal is checked again after the deactivation await; once disposed, neither the
			// state refresh nor the event is raised.
			if (_disposed)
				return;

			if (deactivated)
			{
				// The view is refreshed right away rather than relying on the controller's change
				// event.
				UpdateViewModel();
				Deactivated?.Invoke(this, EventArgs.Empty);
				return;
			}

			// A false result with no exception reports the controller's own error text;
			// ShowDeactivationErrorAsync falls back to the generic message when that text is
			// blank.
			await ShowDeactivationErrorAsync(owner, _licenseController.LicenseInformation.ErrorDescription);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private static Task ShowDeactivationErrorAsync(Window owner, string description)
	{
		return AlertDialog.Create(
				Localized.DeactivateLicenseAlertError,
				string.IsNullOrWhiteSpace(description) ? Localized.LicenseOperationFailed : description
			)
			.WithPrimaryButton(Localized.ButtonOk)
			.ShowDialog(owner);
	}

	/// <summary>Unsubscribes from shared services and disables bound commands.</summary>
	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;
		_licenseController.LicenseChangedEvent -= OnLicenseChanged;
		// Commands re-query CanExecute so bound buttons disable now that CanManageLicense is
		// false.
		ActivateLicenseCommand.NotifyCanExecuteChanged();
		DeactivateLicenseCommand.NotifyCanExecuteChanged();
		GC.SuppressFinalize(this);
	}
}
