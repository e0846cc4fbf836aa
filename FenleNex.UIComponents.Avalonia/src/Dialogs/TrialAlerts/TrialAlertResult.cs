namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.TrialAlerts;

/// <summary>
/// The button a trial alert closed with. Dismissed comes first, so it is the default value. A
/// closed or cancelled alert therefore reads as Dismissed and never as an action choice.
/// </summary>
public enum TrialAlertResult
{
    /// <summary>User cancelled/closed the alert.</summary>
    Dismissed,

    /// <summary>User clicked "Start Trial".</summary>
    StartTrial,

    /// <summary>User clicked "Enter License Key".</summary>
    ActivateLicense,

    /// <summary>User clicked "Buy License".</summary>
    BuyLicense,

    /// <summary>User clicked "Quit".</summary>
    Quit,

    /// <summary>User clicked "Go Back".</summary>
    GoBack,

    /// <summary>User clicked "Continue".</summary>
    Continue,

    /// <summary>User clicked "Retry".</summary>
    Retry,
}
