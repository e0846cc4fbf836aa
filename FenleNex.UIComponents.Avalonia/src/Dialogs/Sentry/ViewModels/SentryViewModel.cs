/*
 * View model for an error-report dialog that exposes the application name, email, description and
 * a logs flag for binding. It chooses title and description text from localized strings based on
 * the white-label and stored-event flags, and reports back through the dialog provider.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;

using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.CustomDialog;
using FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Localization;

namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.Sentry.ViewModels;

public partial class SentryViewModel
{
    private readonly IDialogProvider _dialogProvider;
    private readonly bool _storedSentryEvent;
    private readonly bool _whiteLabel;
    public Bitmap? DialogIcon { get; set; }
    public string ApplicationName { get; set; }
    public string Email { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool AttachLogs { get; set; }

    /// <summary>
    /// The provider comes last because DialogProvider appends itself as the final constructor
    /// argument.
    /// </summary>
    public SentryViewModel(Bitmap? dialogIcon, string applicationName, string email, bool storedSentryEvent,
        bool whiteLabel, IDialogProvider dialogProvider)
    {
        _dialogProvider = dialogProvider;
        DialogIcon = dialogIcon;
        ApplicationName = applicationName;
        Email = email;
        AttachLogs = true;
        _storedSentryEvent = storedSentryEvent;
        _whiteLabel = whiteLabel;
    }

    private string ErrorDescription => _whiteLabel
        ? Localized.SentryWhiteLabelUnexpectedErrorDescription
        : Localized.SentryUnexpectedErrorDescription;

    private string ErrorDescriptionRestart => _whiteLabel
        ? Localized.SentryWhiteLabelUnexpectedErrorDescriptionRestart
        : Localized.SentryUnexpectedErrorDescriptionRestart;

    /// <summary>
    /// ApplicationName fills the {0} placeholder of the chosen format string.
    /// </summary>
    public string UnexpectedErrorDescription =>
        string.Format(_storedSentryEvent ? ErrorDescriptionRestart : ErrorDescription, ApplicationName);

    public string UnexpectedErrorTitle => _whiteLabel
        ? Localized.SentryWhiteLabelUnexpectedErrorTitle
        : Localized.SentryUnexpectedErrorTitle;

    [RelayCommand]
    private void OKCloseDialog()
    {
        // Returns three strings in a fixed order that callers read by position: email,
        // description, and AttachLogs as "True" or "False".
        _dialogProvider.SetResult(new List<string>
        {
            Email, Description, AttachLogs.ToString()
        });
    }

    [RelayCommand]
    private void CancelCloseDialog()
    {
        // A null result makes the typed ShowDialog return default, marking a cancel.
        _dialogProvider.SetResult();
    }
}
