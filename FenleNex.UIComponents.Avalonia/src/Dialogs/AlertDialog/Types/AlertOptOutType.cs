namespace FenleNex.Win.SharedDependencies.UIComponents.Avalonia.Dialogs.AlertDialog.Types;

/// <summary>
/// Persistence semantics for an <see cref="AlertDialog"/>'s "don't remind me" checkbox.
/// </summary>
public enum AlertOptOutType
{
    /// <summary>Write to <see cref="AlertDefaults.AlertSetting"/> so the opt-out survives restarts.</summary>
    Permanent,

    /// <summary>Cache in memory only — the dialog re-appears next user session.</summary>
    Session,
}
