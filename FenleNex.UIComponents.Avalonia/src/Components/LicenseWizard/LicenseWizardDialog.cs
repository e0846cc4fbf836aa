/*
 * Shows the license wizard as a modal dialog over a visible owner and returns the flow's outcome.
 * ShowAsync must run on the UI thread. It wraps the presentation in a DialogWindow and snapshots
 * that window's look. It then restyles the window as a borderless, dark, transparent overlay while
 * the host's IsTrialAlert is true, and restores the snapshot when it turns false. Cleanup unhooks
 * the handler, closes the window and disposes the presentation and the flow in nested finally
 * blocks, so each later step still runs if an earlier one throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.ViewModels;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog.Views;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Localized = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public static class LicenseWizardDialog
{
    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it queues the action and
    /// returns before the action has run.
    /// </summary>
    public static void Dispatch(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    public static async Task<LicenseWizardOutcome> ShowAsync(
        LicenseWizardPresentation presentation,
        string title,
        Window owner,
        LicenseInformationWizard view = null)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        Dispatcher.UIThread.VerifyAccess();

        LicenseInformationWizard host = view;
        DialogWindow window = null;
        EventHandler<AvaloniaPropertyChangedEventArgs> restoreStyling = null;

        try
        {
            // When the flow already has an outcome, no window is built and the owner is never
            // checked. The finally block still disposes the presentation and the flow, and the
            // null window skips Close.
            if (presentation.Flow.Outcome is LicenseWizardOutcome outcome)
            {
                return outcome;
            }

            ArgumentNullException.ThrowIfNull(owner);
            if (!owner.IsVisible)
            {
                throw new ArgumentException("A visible owner is required.", nameof(owner));
            }

            // A caller-supplied view is reused. It receives the presentation both as DataContext
            // and as Content.
            host ??= new LicenseInformationWizard();
            host.DataContext = presentation;
            host.Content = presentation;
            window = new DialogWindow(new UserControl { Content = host })
            {
                DataContext = new DialogWindowViewModel(title, presentation.Icon),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            // These values are captured before any alert styling is applied, so they hold the
            // window's normal look that the handler restores.
            ContentControl component = window.FindControl<ContentControl>("CustomComponent");
            Border border = (Border)window.Content;
            IBrush background = window.Background;
            var decorations = window.WindowDecorations;
            Thickness margin = component.Margin;
            Thickness borderThickness = border.BorderThickness;
            FontFamily font = window.FontFamily;
            ThemeVariant theme = window.RequestedThemeVariant;
            bool taskbar = window.ShowInTaskbar;

            // A null args value passes the filter, which lets the direct call below apply the
            // current state once. After that, only changes to IsTrialAlert re-run the handler.
            restoreStyling = (_, args) =>
            {
                if (args != null && args.Property != LicenseInformationWizard.IsTrialAlertProperty)
                {
                    return;
                }

                bool alert = host.IsTrialAlert;
                window.Background = alert ? Brushes.Transparent : background;
                window.TransparencyLevelHint = alert
                    ? [WindowTransparencyLevel.Transparent]
                    : [WindowTransparencyLevel.None];
                window.WindowDecorations = alert ? WindowDecorations.None : decorations;
                window.FontFamily = alert
                    ? new FontFamily("avares://Avalonia.Fonts.Inter/Assets#Inter")
                    : font;
                window.RequestedThemeVariant = alert ? ThemeVariant.Dark : theme;
                // When the window is not in alert mode, the taskbar flag falls back to its
                // captured value; in alert mode the window is always hidden from the taskbar.
                window.ShowInTaskbar = !alert && taskbar;
                component.Margin = alert ? new Thickness(0) : margin;
                border.BorderThickness = alert ? new Thickness(0) : borderThickness;
            };
            host.PropertyChanged += restoreStyling;
            restoreStyling(null, null);

            // When the presentation supplies no RecoverError, the fallback shows an alert over
            // this window. It uses the error's description, or a generic failure message when the
            // description is null or whitespace.
            ICommand recoverError = presentation.RecoverError
                ?? new AsyncRelayCommand<LicenseWizardError>(error =>
                    AlertDialog.Create(
                        Localized.ResourceManager.GetString("LicenseWizardErrorTitle", Localized.Culture),
                        string.IsNullOrWhiteSpace(error?.Description)
                            ? Localized.LicenseOperationFailed
                            : error.Description)
                        .WithPrimaryButton(Localized.ButtonOk)
                        .WithBlockingBackground(false)
                        .ShowDialog(window));

            // The using declaration disposes the session when the try block exits, before the
            // finally block runs.
            using var session = new LicenseWizardDialogSession(
                window,
                new LicenseWizardLifetime(presentation.Flow),
                recoverError);

            await window.ShowDialog(owner);
            // When the dialog closes without the flow having set an outcome, the result is
            // Canceled.
            return presentation.Flow.Outcome ?? LicenseWizardOutcome.Canceled;
        }
        finally
        {
            // The handler is unhooked only if it was attached. An early return or a throw before
            // subscription leaves restoreStyling null.
            if (host != null && restoreStyling != null)
            {
                host.PropertyChanged -= restoreStyling;
            }

            try
            {
                window?.Close();
            }
            finally
            {
                try
                {
                    presentation.Dispose();
                }
                finally
                {
                    try
                    {
                        presentation.Flow.Dismiss();
                    }
                    finally
                    {
                        presentation.Flow.Dispose();
                    }
                }
            }
        }
    }
}

/// <summary>
/// Adapts the flow view model to ILicenseWizardLifetime. Every member, including event
/// subscription, forwards directly to the flow.
/// </summary>
internal sealed class LicenseWizardLifetime : ILicenseWizardLifetime
{
    private readonly LicenseInformationWizardViewModel flow;

    public LicenseWizardLifetime(LicenseInformationWizardViewModel flow) => this.flow = flow;

    public LicenseWizardOutcome? Outcome => flow.Outcome;
    public LicenseWizardError Error => flow.Error;

    public event PropertyChangedEventHandler PropertyChanged
    {
        add => flow.PropertyChanged += value;
        remove => flow.PropertyChanged -= value;
    }

    public event EventHandler<LicenseWizardOutcome> Completed
    {
        add => flow.Completed += value;
        remove => flow.Completed -= value;
    }

    public void Initialize() => flow.Initialize();
    public void Dismiss() => flow.Dismiss();
    public void Dispose() => flow.Dispose();
}
