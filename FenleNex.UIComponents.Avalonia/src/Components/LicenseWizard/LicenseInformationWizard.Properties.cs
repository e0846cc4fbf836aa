/*
 * Relays events from a LicenseWizardContent set as Content: a class handler subscribes whenever
 * content is assigned, forwarding trial activation through the OpenTrialActivationPage event and
 * quit requests to the QuitApplicationCommand delegate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public partial class LicenseInformationWizard : ContentControl
{
	public static readonly StyledProperty<EventHandler?> OpenTrialActivationPageProperty =
		AvaloniaProperty.Register<LicenseInformationWizard, EventHandler?>(
			nameof(OpenTrialActivationPage));

	public static readonly StyledProperty<Func<Task>?> QuitApplicationCommandProperty =
		AvaloniaProperty.Register<LicenseInformationWizard, Func<Task>?>(
			nameof(QuitApplicationCommand));

	/// <summary>
	/// Defaults to true, so trial-activation forwarding is wired unless a host turns it off.
	/// </summary>
	public static readonly StyledProperty<bool> IsTrialVariantProperty =
		AvaloniaProperty.Register<LicenseInformationWizard, bool>(
			nameof(IsTrialVariant), true);

	/// <summary>
	/// Switches the hosting dialog to the transparent, borderless trial-alert look.
	/// </summary>
	public static readonly StyledProperty<bool> IsTrialAlertProperty =
		AvaloniaProperty.Register<LicenseInformationWizard, bool>(
			nameof(IsTrialAlert));

	static LicenseInformationWizard()
	{
		ContentProperty.Changed.AddClassHandler<LicenseInformationWizard>((wizard, value) =>
		{
			if (value.NewValue is LicenseWizardContent license)
			{
				// Read once when content changes; toggling it afterwards does not add or remove
				// the subscription.
				if (wizard.IsTrialVariant)
				{
					license.OpenTrialActivationPage += (s, e) =>
						wizard.OnOpenTrialActivationPage(s, e);
				}

				license.QuitFromApplicationCommand += async (s, e) =>
				{
					// The delegate is looked up when quit fires, not when subscribing, so a later
					// assignment takes effect; when null, quit does nothing.
					if (wizard.QuitApplicationCommand is {} handler)
					{
						await handler();
					}
				};
			}
		});
	}

	public event EventHandler? OpenTrialActivationPage;

	public Func<Task>? QuitApplicationCommand
	{
		get => GetValue(QuitApplicationCommandProperty);
		set => SetValue(QuitApplicationCommandProperty, value);
	}

	public bool IsTrialVariant
	{
		get => GetValue(IsTrialVariantProperty);
		set => SetValue(IsTrialVariantProperty, value);
	}

	public bool IsTrialAlert
	{
		get => GetValue(IsTrialAlertProperty);
		set => SetValue(IsTrialAlertProperty, value);
	}

	public LicenseInformationWizard()
	{
		InitializeComponent();
	}

	private void OnOpenTrialActivationPage(object? sender, EventArgs e)
	{
		// Re-raised with the wizard as sender, so listeners see this control rather than the inner
		// content.
		OpenTrialActivationPage?.Invoke(this, new EventArgs());
	}
}
