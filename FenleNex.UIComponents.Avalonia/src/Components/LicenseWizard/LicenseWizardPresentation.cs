/*
 * Adds display text to a LicenseInformationWizardViewModel: localized titles and descriptions
 * filled with the application name, trial length, support address and rollback version, plus
 * validation messages for the form fields. Most strings come from resource keys formed as
 * "LicenseWizard" plus a suffix. Text built in the constructor stays fixed, while computed
 * properties read the flow on every get. OnFlowChanged turns each relevant flow change into
 * PropertyChanged events for the presentation properties that depend on it, so bindings refresh.
 * Dispose detaches that handler.
 */
using System.ComponentModel;
using System.Net.Mail;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.LicenseController.License.Types;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;
using ComponentResources = FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization.Localized;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Components.LicenseWizard;

public sealed class LicenseWizardPresentation : ObservableObject, IDisposable
{
    /// <summary>
    /// Built once from the trial days and the application name; ChoiceDescription returns it only
    /// while a trial can still be started.
    /// </summary>
    readonly string _welcomeDescription;

    public LicenseInformationWizardViewModel Flow { get; }
    public Bitmap Icon { get; }
    public string ApplicationName { get; }
    public string ActivationDescription { get; }
    public string TrialTitle { get; }
    public string TrialDescription { get; }
    public string RequestTrialTitle { get; }
    public string RequestTrialAction => ComponentResources.TrialEmailStartTrial;
    public string ChoiceDescription
    {
        get
        {
            // An expired trial takes priority, then trial availability; otherwise the activation
            // text is used. With a support address, a different resource with two placeholders is
            // used and the address is trimmed.
            if (Flow.TrialExpired)
                return string.IsNullOrWhiteSpace(SupportAddress)
                    ? string.Format(Text("TrialExpiredDescription"), ApplicationName)
                    : string.Format(ComponentResources.TrialExpiredDescription, ApplicationName, SupportAddress.Trim());

            return Flow.CanStartTrial ? _welcomeDescription : ActivationDescription;
        }
    }
    /// <summary>
    /// Init-only, so it never changes after construction. A whitespace-only value counts as absent
    /// here and in SupportDescription.
    /// </summary>
    public string? SupportAddress { get; init; }
    public string? SupportDescription =>
        string.IsNullOrWhiteSpace(SupportAddress) ? null : string.Format(Text("SupportDescription"), SupportAddress);
    public string WorkingDescription => Text("Working");
    public string StartingTrialDescription => Text("StartingTrial");
    public string ActivatingLicenseDescription => Text("ActivatingLicense");
    /// <summary>
    /// Being busy on the ChooseLicenseType or TrialEmail step yields false.
    /// </summary>
    public bool IsWorking => Flow.IsBusy && Flow.CurrentStep is
        not LicenseInformationStep.ChooseLicenseType and
        not LicenseInformationStep.TrialEmail;
    /// <summary>
    /// Each error property is null when its field is valid and is refreshed only by its own flow
    /// property in OnFlowChanged.
    /// </summary>
    public string? TrialEmailError => ValidateEmail(Flow.TrialEmail);
    public string? LicenseKeyError => RequiredError(Flow.LicenseKey);
    public string? FirstNameError => RequiredError(Flow.FirstName);
    public string? LastNameError => RequiredError(Flow.LastName);
    public string? EmailError => ValidateEmail(Flow.Email);

    /// <summary>
    /// Whitespace-only input counts as empty.
    /// </summary>
    static string? RequiredError(string value) =>
        string.IsNullOrWhiteSpace(value) ? Text("RequiredField") : null;

    static string? ValidateEmail(string value)
    {
        var error = RequiredError(value);
        if (error is not null)
            return error;

        return !MailAddress.TryCreate(value, out var address) || address.Address != value || !value.Contains('@')
            ? Text("InvalidEmail")
            : null;
    }

    public System.Windows.Input.ICommand? RecoverError { get; init; }
    public System.Windows.Input.ICommand? BuyLicense { get; init; }
    public System.Windows.Input.ICommand? ExtendLicense { get; init; }
    public System.Windows.Input.ICommand? UpgradeLicense { get; init; }
    public System.Windows.Input.ICommand? DownloadRollback { get; init; }
    public string OwnerDescription => Text("OwnerDescription");
    public string FirstNameLabel => Text("FirstName");
    public string LastNameLabel => Text("LastName");
    public string ExpiredTitle => Text("ExpiredTitle");
    public string ExtendTitle => Text("ExtendTitle");
    public string ExtendAction => Text("ExtendAction");
    /// <summary>
    /// Defaults that an object initializer may replace. UpgradeDescription has no default and is
    /// set in the constructor instead.
    /// </summary>
    public string UpgradeTitle { get; init; } = Text("UpgradeTitle");
    public string UpgradeAction { get; init; } = Text("UpgradeAction");
    public string UpgradeDescription { get; init; }
    /// <summary>
    /// Any state other than Invalid selects the Outdated texts.
    /// </summary>
    public string InformationTitle => Text(Flow.PaidUpdatesState == PaidUpdatesState.Invalid ? "InvalidTitle" : "OutdatedTitle");
    public string InformationDescription => Text(Flow.PaidUpdatesState == PaidUpdatesState.Invalid ? "InvalidDescription" : "OutdatedDescription");
    /// <summary>
    /// A null version switches to a resource that takes only the application name.
    /// </summary>
    public string RollbackDescription => Flow.RollbackVersion is null
        ? string.Format(Text("MissingRollbackDescription"), ApplicationName)
        : string.Format(Text("RollbackDescription"), ApplicationName, Flow.RollbackVersion);
    public string DownloadAction => string.Format(Text("DownloadVersion"), Flow.RollbackVersion);
    /// <summary>
    /// All three are needed: a command, a version and a non-blank download URL.
    /// </summary>
    public bool CanOfferRollback => DownloadRollback is not null && Flow.RollbackVersion is not null && !string.IsNullOrWhiteSpace(Flow.RollbackDownloadUrl);

    /// <summary>
    /// Reads the resource for the current ComponentResources.Culture on every call.
    /// </summary>
    static string Text(string key) => ComponentResources.ResourceManager.GetString("LicenseWizard" + key, ComponentResources.Culture)!;

    public LicenseWizardPresentation(LicenseInformationWizardViewModel flow, Bitmap? icon, string applicationName, int trialDays)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationName);
        // trialDays must be at least 1. Zero or a negative value throws before any field is
        // assigned.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(trialDays);
        TrialTitle = string.Format(ComponentResources.TrialWelcomeStartTrial, trialDays);
        RequestTrialTitle = ComponentResources.TrialEmailTitle;
        _welcomeDescription = string.Format(ComponentResources.TrialWelcomeDescription, trialDays, applicationName);
        TrialDescription = string.Format(ComponentResources.ResourceManager.GetString("LicenseWizardTrialDescription", ComponentResources.Culture)!, applicationName);
        Flow = flow;
        Icon = icon!;
        ApplicationName = applicationName;
        ActivationDescription = string.Format(ComponentResources.ActivateLicenseDescription, applicationName);
        UpgradeDescription = string.Format(Text("UpgradeDescription"), applicationName);
        // This subscription keeps the presentation reachable from the flow until Dispose removes
        // it.
        Flow.PropertyChanged += OnFlowChanged;
    }

    void OnFlowChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Each branch matches the flow members that a computed property reads. A computed property
        // that starts reading another flow member needs a matching branch here, or its bindings go
        // stale.
        if (args.PropertyName is nameof(Flow.IsBusy) or nameof(Flow.CurrentStep))
            OnPropertyChanged(nameof(IsWorking));

        if (args.PropertyName is nameof(Flow.TrialExpired) or nameof(Flow.CanStartTrial))
            OnPropertyChanged(nameof(ChoiceDescription));

        if (args.PropertyName == nameof(Flow.TrialEmail))
            OnPropertyChanged(nameof(TrialEmailError));

        if (args.PropertyName == nameof(Flow.LicenseKey))
            OnPropertyChanged(nameof(LicenseKeyError));

        if (args.PropertyName == nameof(Flow.FirstName))
            OnPropertyChanged(nameof(FirstNameError));

        if (args.PropertyName == nameof(Flow.LastName))
            OnPropertyChanged(nameof(LastNameError));

        if (args.PropertyName == nameof(Flow.Email))
            OnPropertyChanged(nameof(EmailError));

        if (args.PropertyName == nameof(Flow.PaidUpdatesState))
        {
            OnPropertyChanged(nameof(InformationTitle));
            OnPropertyChanged(nameof(InformationDescription));
        }

        // Either input raises all three rollback properties, although DownloadAction reads only
        // RollbackVersion.
        if (args.PropertyName is nameof(Flow.RollbackVersion) or nameof(Flow.RollbackDownloadUrl))
        {
            OnPropertyChanged(nameof(RollbackDescription));
            OnPropertyChanged(nameof(DownloadAction));
            OnPropertyChanged(nameof(CanOfferRollback));
        }
    }

    public void Dispose() => Flow.PropertyChanged -= OnFlowChanged;
}
