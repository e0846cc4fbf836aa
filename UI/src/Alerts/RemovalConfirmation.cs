/*
 * Shows a modal confirmation with a destructive confirm button, a cancel button and a permanent
 * "don't show again" opt-out. It returns true only when the user confirms.
 */
using Avalonia.Controls;
using Localization;

namespace UI.Alerts;

internal static class RemovalConfirmation
{
    public static async Task<bool> ShowAsync(string title, string description, Action suppress, Window owner, string? confirmText = null)
    {
        // Set from the opt-out callback while the dialog is open, and read once it closes.
        var checkedOptOut = false;
        var confirmed = await FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.AlertDialog
            .Create(title, description)
            .WithOptOut(FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertOptOutType.Permanent, () => { checkedOptOut = true; }, Localized.ConfirmationDontShowAgain)
            .WithButtonWithReturnValue(FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Destructive, confirmText ?? Localized.ConfirmationRemove, true)
            .WithButtonWithReturnValue(FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types.AlertButtonStyle.Secondary, Localized.ConfirmationCancel, false)
            .ShowDialog<bool>(owner);

        // Ticking the box and then cancelling does not call suppress, so the prompt appears again
        // next time.
        if (confirmed && checkedOptOut)
        {
            suppress();
        }

        return confirmed;
    }
}
