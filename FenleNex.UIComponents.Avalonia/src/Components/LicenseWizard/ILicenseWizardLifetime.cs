using System;
using System.ComponentModel;
using FenleNex.Win.SharedDependencies.LicenseController.License;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

/// <summary>
/// Hosted contract that <see cref="LicenseWizardViewModel"/> exposes to its host.
/// The host owns the lifetime: <see cref="Initialize"/> runs once on entry and
/// <see cref="Dismiss"/> on exit.
/// </summary>
internal interface ILicenseWizardLifetime : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// The terminal result, or <c>null</c> while the flow is in progress.
    /// </summary>
    LicenseWizardOutcome? Outcome { get; }

    /// <summary>
    /// An unrecoverable failure, or <c>null</c>.
    /// </summary>
    LicenseWizardError? Error { get; }

    /// <summary>
    /// Raised with the terminal <see cref="Outcome"/>.
    /// </summary>
    event EventHandler<LicenseWizardOutcome> Completed;

    /// <summary>
    /// Starts the flow once the host is attached.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Releases the embedded page and stops the flow.
    /// </summary>
    void Dismiss();
}
